/*
 * Reads a selector field of NumberOfBits bits and continues with only the child case whose
 * BitValue equals it; the select line may carry an access level before the width.
 */
using System;
using DalleVex.TEDS.Properties;

namespace DalleVex.TEDS
{
    internal class TdlSelectCase : TdlObject
    {
        public readonly string Description;
        public readonly string AccessLevel;

        public TdlSelectCase(string line, int lineNum)
        {
            int startIndex = 0, sepIndex = -1;
            Description = TdlFile.GetNextField(line, ref startIndex, ref sepIndex).Substring(line.IndexOf(' ') + 1);

            // second could be a number or the access level so read it explicitly to determine if it's a string
            var secondElement = TdlFile.GetNextField(line, ref startIndex, ref sepIndex);
            int numBits;
            // A number here means the width came straight after the description; otherwise this
            // field is the access level, and the width must follow or parsing throws with the line
            // number.
            if (int.TryParse(secondElement, out numBits))
            {
                // second element is a number so there is no access level
                NumberOfBits = numBits;
                AccessLevel = string.Empty;
            }
            else
            {
                AccessLevel = secondElement;
                if (!int.TryParse(TdlFile.GetNextField(line, ref startIndex, ref sepIndex), out numBits))
                    throw new Exception(string.Format(Resources.TdlFileParseError, line, lineNum));

                NumberOfBits = numBits;
            }
        }

        public override void Read(BitStream bits, Action<string, string> addElement, Func<string, int, string> lookupEnum)
        {
            var bitValue = bits.GetBitField(NumberOfBits);
            // Every child must be a TdlCase, because the loop casts each one; the first matching
            // value wins, and with no match only the selector bits are consumed.
            foreach (TdlCase obj in Objects)
            {
                if (obj.BitValue != bitValue)
                    continue;
                obj.Read(bits, addElement, lookupEnum);
                return;
            }
        }
    }
}
