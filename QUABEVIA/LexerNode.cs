/*
 * A character trie mapping string patterns to values of T, where a '*' after a character turns
 * that node into a wildcard terminal that matches any remainder. Add builds one level per
 * character through AddNonterminal, link and AddTerminal; Match walks an input the same way.
 */
using System.Collections.Generic;

namespace QUABEVIA
{
    internal class LexerNode<T>
    {
        private T Value;
        private bool Wildcard,
                     Terminal;
        private Dictionary<char, LexerNode<T>> Next;
        
        public LexerNode()
        { }

        public LexerNode(T value, bool wildcard)
        {
            SetValue(value, wildcard);
        }

        /// <summary>
        /// Stops at the character before a '*' and marks that node wildcard, so nothing after the
        /// '*' is stored: "ab*" links 'a', then a wildcard terminal 'b'. Adding an existing pattern
        /// again overwrites its value.
        /// </summary>
        public void Add(string s, int index, T value)
        {
            if (index == s.Length - 1)
            {
                AddTerminal(s[s.Length - 1], value, false);
            }
            else if (s[index + 1] == '*')
            {
                AddTerminal(s[index], value, true);
            }
            else
            {
                LexerNode<T> node = AddNonterminal(s[index]);
                node.Add(s, index + 1, value);
            }
        }

        void link(char c, LexerNode<T> node)
        {
            if (Next == null)
            Next = new Dictionary<char,LexerNode<T>>();

            Next[c] = node;
        }

        void SetValue(T value, bool wildcard)
        {
            Value = value;
            Terminal = true;
            Wildcard = wildcard;
        }

        void AddTerminal(char c,T value, bool wildcard)
        {
            if (Next != null && Next.ContainsKey(c))
            {
                Next[c].SetValue(value, wildcard);
            }
            else
            {
                link(c, new LexerNode<T>(value, wildcard));
            }
        }

        LexerNode<T> AddNonterminal(char c)
        {
            if (Next != null && Next.ContainsKey(c)) return Next[c];
            
            var n = new LexerNode<T>();
            link(c, n);
            return n;
        }

        public bool Match(string s, int index, ref T value)
        {
            // A wildcard node succeeds without reading the rest of the input, so "ab*" matches
            // both "ab" and "abxyz"; a plain terminal needs the input to end exactly here.
            if (Wildcard || index == s.Length && Terminal)
            {
                value = Value;
                return true;
            }
            else if (index < s.Length && Next != null && (Next.ContainsKey(s[index]) || Next.ContainsKey('*')))
            {
                // The exact-character edge is preferred over the '*' edge, and if the exact branch
                // fails the '*' branch is not tried.
                LexerNode<T> node = Next.ContainsKey(s[index]) ? Next[s[index]] : Next['*'];
                return node.Match(s, index + 1, ref value);
            }

            return false;
        }
    }
}
