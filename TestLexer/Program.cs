/*
 * Builds a Lexer<int>, adds four strings, each paired with an int value, then exits.
 */
using QUABEVIA;

namespace TestLexer
{
    class Program
    {
        static void Main(string[] args)
        {
            Lexer<int> lexer = new Lexer<int>();
            lexer.Add("ABC", 1);
            lexer.Add("ABCD", 2);
            lexer.Add("ABCE*", 3);
            lexer.Add("123", 8);
        }
    }
}
