/*
 * Reads one token as a double using the given number style and the invariant culture, so "20.5"
 * parses but "20,5" fails under the default Float style.
 */
using System.Globalization;
using System.Linq;

namespace DalleVex.TEDS.SysCheckParser
{
    public class LiteralDouble : Argument<double>
    {
        private readonly NumberStyles _numberStyle;

        public LiteralDouble(NumberStyles numberStyle = NumberStyles.Float)
        {
            _numberStyle = numberStyle;
        }
        public override bool Parse(Tokenizer tokenizer)
        {
            // Running out of tokens returns false here, because Take would throw on an exhausted
            // tokenizer.
            if (!tokenizer.HasNext)
            {
                return false;
            }

            if (!double.TryParse(tokenizer.Take(), _numberStyle, CultureInfo.InvariantCulture, out double literal))
            {
                return false;
            }

            Value = literal;
            return true;
        }
    }
}
