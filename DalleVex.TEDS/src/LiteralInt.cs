/*
 * An argument that takes the next token from a tokenizer and parses it as an int in the given
 * number style, using invariant culture.
 */
using System.Globalization;

namespace DalleVex.TEDS
{
    public class LiteralInt : Argument<int>
    {
        private readonly NumberStyles _numberStyle;

        public LiteralInt(NumberStyles numberStyle = NumberStyles.Integer)
        {
            _numberStyle = numberStyle;
        }

        public override bool Parse(SysCheckParser.Tokenizer tokenizer)
        {
            if (!tokenizer.HasNext)
            {
                return false;
            }

            var intValue = 0;

            // When parsing fails, false is returned and Value keeps whatever it held before.
            if (!int.TryParse(tokenizer.Take(), _numberStyle, CultureInfo.InvariantCulture, out intValue))
            {
                return false;
            }

            Value = intValue;

            return true;
        }
    }
}
