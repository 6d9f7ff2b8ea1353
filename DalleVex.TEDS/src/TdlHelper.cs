/*
 * Turns a run of fixed-width bit fields from a BitStream into text, using a separate alphabet for
 * 5-bit characters.
 */
using System.Text;

namespace DalleVex.TEDS
{
    public static class TdlHelper
    {
        public static string BuildString(BitStream bits, int numberOfBits, int numBitsPerChar, bool breakOnNullChar = false)
        {
            var builder = new StringBuilder();
            // Integer division sets the character count, and leftover bits stay unread: 20 bits at
            // 7 per character gives 2 characters and leaves 6 bits.
            for (int i = 0; i < numberOfBits/numBitsPerChar; i++)
            {
                var char8 = bits.GetBitField(numBitsPerChar);
                if (numBitsPerChar == 5)
                {
                    builder.Append(TranslateChar5(char8));
                    continue;
                }

                // When the flag is set, a zero character is skipped and reading goes on; 5-bit
                // data never reaches this line, so a zero there still becomes a space.
                if (char8 == 0 && breakOnNullChar)
                    continue;
                builder.Append((char)char8);
            }

            return builder.ToString();
        }

        private static char TranslateChar5(int bitVal)
        {
            switch (bitVal)
            {
                case 0:
                    return ' ';
                case 27:
                    return ',';
                case 28:
                    return '.';
                case 29:
                    return '/';
                case 30:
                    return '_';
                case 31:
                    return '@';
                default:
                    // Values 1 to 26 map to 'A' to 'Z', so 3 gives 'C'.
                    return (char)('A' + bitVal - 1);
            }
        }        
    }
}
