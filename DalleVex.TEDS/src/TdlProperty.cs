/*
 * Describes one leaf field of a template. The constructor splits a property line into tag,
 * description, access level, data type, format and unit. Read takes the field's bits from the
 * stream, formats them according to the data type and passes the description and the text to
 * addElement. Width and scale values come from TdlPropertyDataType, and type names not decoded
 * here go to the lookupEnum callback.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using DalleVex.TEDS.Properties;

namespace DalleVex.TEDS
{
    internal class TdlProperty : TdlObject
    {
        public readonly string Tag;
        public readonly string SubProperty;
        public readonly string Description;
        public readonly string AccessLevel;
        public readonly TdlPropertyDataType DataType;
        public readonly string Format;
        public readonly string PhysicalUnit;

        public TdlProperty(string propLine)
        {
            // get the tag.  either "BASIC_INFO" or property name that could be enclosed in []
            int physUnitIndex = propLine.IndexOf(",");

            Tag = propLine.Substring(1, physUnitIndex - 1);
            var bracketIndex = Tag.IndexOf("[");
            if (bracketIndex != -1)
            {
                // With a bracket, everything after '[' becomes SubProperty and Tag is cut short
                // ahead of the bracket.
                SubProperty = Tag.Substring(bracketIndex + 1, Tag.Length - (bracketIndex + 1));
                Tag = Tag.Substring(0, bracketIndex - 1);
            }

            // get the fields within the braces of this property
            // [MAKE, "Microphone Model", R/O, UNINT 16, %d, ""]
            int startIndex = 0;
            Description = TdlFile.GetNextField(propLine, ref startIndex, ref physUnitIndex);
            if (Description.StartsWith("\""))
                Description = Description.Substring(1);
            if (Description.EndsWith("\""))
                Description = Description.Substring(0, Description.Length - 1);

            AccessLevel = TdlFile.GetNextField(propLine, ref startIndex, ref physUnitIndex);
            // The data type reads its own fields from the same cursor, so it must run after
            // AccessLevel and before Format; for ConRes and ConRelRes it also consumes two extra
            // fields.
            DataType = new TdlPropertyDataType(propLine, ref startIndex, ref physUnitIndex);

            NumberOfBits = DataType.NumberOfBits;

            Format = TdlFile.GetNextField(propLine, ref startIndex, ref physUnitIndex).Replace("\"", string.Empty);
            PhysicalUnit = TdlFile.GetNextField(propLine, ref startIndex, ref physUnitIndex).Replace("\"", string.Empty);
        }

        /// <summary>
        /// Maps a 2-bit code to a digit: 0 and 1 as themselves, 2 as "x", 3 as ","; any larger
        /// value, possible when a BIT_DIGIT field is wider than 2 bits, throws.
        /// </summary>
        private static string TranslateBitDigit(int bits)
        {
            switch (bits)
            {
                case 0:
                    return "0";
                case 1:
                    return "1";
                case 2:
                    return "x";
                case 3:
                    return ",";
                default:
                    throw new Exception(string.Format(Resources.TedsDataBitValueError, bits));
            }
        }

        public override void Read(BitStream bits, Action<string, string> addElement, Func<string, int, string> lookupEnum)
        {
            string result;
            switch (DataType.DataType.ToUpperInvariant())
            {
                case "DATE":
                    // The culture is switched to invariant so the date string is the same on every
                    // machine, then restored afterwards.
                    var culture = Thread.CurrentThread.CurrentCulture;
                    Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                    var d = new DateTime(1998, 1, 1);
                    d = d.AddDays(bits.GetBitField(NumberOfBits));
                    result = d.ToShortDateString();
                    Thread.CurrentThread.CurrentCulture = culture;
                    break;

                case "UNINT":
                    uint dval = (uint)bits.GetBitField(NumberOfBits);
                    result = dval.ToString();
                    break;

                case "BIT_DIGIT":
                    result = TranslateBitDigit(bits.GetBitField(NumberOfBits));
                    break;

                case "BITBIN":
                    var builder = new StringBuilder();
                    // Each digit takes two bits, so a 6-bit field gives three characters.
                    for (int i = 0; i < NumberOfBits / 2; i++)
                    {
                        builder.Append(TranslateBitDigit(bits.GetBitField(2)));
                    }
                    result = builder.ToString();
                    break;

                case "CHR5":
                    // For CHR5, ASCII and UNICODE the width is a total bit count; for the STRING
                    // types below it is a character count multiplied by the character width, so
                    // STRING7 with width 4 reads 28 bits.
                    result = TdlHelper.BuildString(bits, NumberOfBits, 5);
                    break;

                case "ASCII":
                    result = TdlHelper.BuildString(bits, NumberOfBits, 7);
                    break;

                case "UNICODE":
                    result = TdlHelper.BuildString(bits, NumberOfBits, 16);
                    break;

                case "STRING5":
                    result = TdlHelper.BuildString(bits, NumberOfBits*5, 5);
                    break;

                case "STRING7":
                    result = TdlHelper.BuildString(bits, NumberOfBits*7, 7);
                    break;

                case "STRING16":
                    result = TdlHelper.BuildString(bits, NumberOfBits*16, 16);
                    break;

                case "CONRELRES":
                    int iRes = bits.GetBitField(NumberOfBits);
                    // An all-ones field means no value and gives NaN; otherwise the value grows
                    // geometrically, so start 10, tolerance 0.05 and a raw value of 2 give 10 ×
                    // 1.1² = 12.1.
                    var rRes = iRes == (int)Math.Pow(2, NumberOfBits) - 1 ? double.NaN : DataType.FloatStartValue * Math.Pow(1 + 2 * DataType.FloatTolerance, iRes);
                    result = rRes.ToString(CultureInfo.InvariantCulture);
                    break;

                case "CONRES":
                    int iConRes = bits.GetBitField(NumberOfBits);
                    // Linear scale: start 0, tolerance 0.5 and a raw value of 3 give 1.5; all ones
                    // again gives NaN.
                    double rConRes = iConRes == (int)Math.Pow(2, NumberOfBits) - 1 ? double.NaN : DataType.FloatStartValue + DataType.FloatTolerance * iConRes;
                    result = rConRes.ToString(CultureInfo.InvariantCulture);
                    break;

                case "SINGLE":
                    // BitConverter applies the machine's byte order to the bytes taken from the
                    // stream.
                    result = BitConverter.ToSingle(bits.GetBytes(NumberOfBits/8), 0).ToString(CultureInfo.InvariantCulture);
                    break;

                default:
                    // Any other type name is treated as an enumeration and resolved by the caller
                    // from the type name and the raw value.
                    result = lookupEnum(DataType.DataType, bits.GetBitField(NumberOfBits));
                    break;
            }

            addElement(Description, result);
        }
    }
}
