/*
 * Splits text on the space character, dropping empty entries. It hands the pieces out in order
 * through a cursor, which Reset moves back to the first token.
 */
using System;
using System.Collections.Generic;

namespace DalleVex.TEDS.SysCheckParser
{
    public class Tokenizer
    {
        private readonly List<string> _parts;
        private int _index;

        public Tokenizer(string text)
        {
            // Only the space character separates tokens, so tabs or line breaks stay inside a
            // token.
            _parts = new List<string>(text.Split(new char[]{ ' '}, StringSplitOptions.RemoveEmptyEntries));
        }

        public void Reset()
        {
            _index = 0;
        }

        public bool Empty => _parts.Count == 0;

        public bool HasNext => _index < _parts.Count;

        public string Peek()
        {
            if (HasNext)
            {
                return _parts[_index];                
            }

            // Reading past the last token throws, so callers test HasNext first.
            throw new InvalidOperationException();
        }

        public string Take()
        {
            var token = Peek();
            _index++;
            return token;
        }
    }
}
