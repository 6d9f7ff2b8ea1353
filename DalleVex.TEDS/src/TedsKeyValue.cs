/*
 * Immutable name and value pair whose text form is the name, " : " and the value.
 */
namespace DalleVex.TEDS
{
    internal class TedsKeyValue : ITedsKeyValue
    {
        public TedsKeyValue(string name, string value)
        {
            Name = name;
            Value = value;
        }
        public string Name { get; }
        public string Value { get; }
        public override string ToString()
        {
            return Name + " : " + Value;
        }
    }
}
