/*
 * Finds one exact, case-sensitive token in a tokenizer's stream, then lets each of its arguments
 * read the tokens that follow it. A keyword records a successful match and will not match again.
 */
namespace DalleVex.TEDS.SysCheckParser
{
    public class Keyword
    {
        public string ParseString { get; }
        public Argument[] Args { get; }

        public bool Parsed { get; private set; }

        public Keyword(string parseString, params Argument[] args)
        {
            ParseString = parseString;
            Args = args;
        }

        public virtual bool Parse(Tokenizer tokenizer)
        {
            // A keyword matches at most once per instance, so each string to be parsed needs a
            // fresh set of keywords.
            if (Parsed)
            {
                return false;
            }

            while (tokenizer.HasNext)
            {
                // Tokens that do not match are consumed and skipped, so only the first occurrence
                // of the token is found.
                if (tokenizer.Take() == ParseString)
                {
                    if (Args != null)
                    {
                        var allParsed = true;
                        foreach (Argument arg in Args)
                        {
                            allParsed &= arg.Parse(tokenizer);
                            if (!allParsed)
                            {
                                // When an argument fails, Parsed stays false and the tokens read
                                // so far stay consumed.
                                return false;
                            }
                        }
                    }

                    Parsed = true;
                    return true;
                }
            }

            return false;
        }

        public override string ToString()
        {
            return ParseString;
        }
    }
}
