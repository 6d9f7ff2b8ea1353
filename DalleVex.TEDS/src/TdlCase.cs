/*
 * One branch of a select: built from a case line, it keeps a description and the selector value
 * that picks it, and reading it reads each child in insertion order.
 */
using System;

namespace DalleVex.TEDS
{
    internal class TdlCase : TdlObject
    {
        public readonly string Description;
        public readonly int BitValue;

        public TdlCase(string caseLine)
        {
            int startIndex = 0, sepIndex = -1;

            // [CASE, description, bit_value]
            Description = TdlFile.GetNextField(caseLine, ref startIndex, ref sepIndex).Substring(caseLine.IndexOf(' ') + 1).Replace("\"", string.Empty);
            // The third field goes through int.Parse, so a non-numeric value throws here.
            BitValue = int.Parse(TdlFile.GetNextField(caseLine, ref startIndex, ref sepIndex));
        }

        public override void Read(BitStream bits, Action<string, string> addElement, Func<string, int, string> lookupEnum)
        {
            foreach (TdlObject obj in Objects)
            {
                obj.Read(bits, addElement, lookupEnum);
            }
        }
    }
}
