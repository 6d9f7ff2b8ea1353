/*
 * Base for arguments parsed from a tokenizer; the generic form holds the parsed value.
 */
namespace DalleVex.TEDS
{
    public abstract class Argument<T> : Argument
    {
        public T Value { get; protected set; }
    }

    public abstract class Argument
    {
        public abstract bool Parse(SysCheckParser.Tokenizer tokenizer);
    }
}
