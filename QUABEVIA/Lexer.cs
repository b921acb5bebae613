using System.Text.RegularExpressions;

namespace QUABEVIA
{
    /// <summary>
    /// Maps regular expressions to keys. Given a string, determines if that
    /// string matches any of the specified expressions.
    /// </summary>
    public class Lexer<T>
    {
        /// <summary>
        /// Builds a new lexer that can do matching.
        /// </summary>
        public Lexer()
        {
            // The single root node is shared by every Add and Match, so each lookup considers all
            // patterns added so far.
            Root = new LexerNode<T>();
        }

        /// <summary>
        /// Adds a value that can then be retrieved using match.
        /// </summary>
        ///	<remarks>
        ///	<c>Precondition:</c> value is not null.
        ///	</remarks>
        public void Add(string pattern, T value)
        {
            Root.Add(pattern, 0, value);
        }

        /// <summary>
        /// Returns true if a candidate was matched. The match is optionally
        /// returned.
        /// </summary>
        ///	<remarks>
        ///	<c>Precondition:</c> matchString is not null.
        ///	</remarks>
        public bool Match(string matchString, ref T value)
        {
            // The ref value is handed straight through, so Root alone decides whether it is
            // written.
            return Root.Match(matchString, 0, ref value);
        }

        LexerNode<T> Root;
    }
}
