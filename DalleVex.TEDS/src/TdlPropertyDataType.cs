/*
 * Reads a field's bit width and type name from the shared line cursor, plus a start value and
 * tolerance for the two scaled types. Any type that is neither scaled nor in the known list is
 * flagged as an enumeration.
 */
using System;
using System.Globalization;
using System.Linq;

namespace DalleVex.TEDS
{
    public class TdlPropertyDataType
    {
        public readonly int NumberOfBits;
        public readonly string DataType;
        public readonly bool IsEnum;

        public readonly double FloatStartValue;
        public readonly double FloatTolerance;
        
        private static readonly string[] KnownPropertyTypes = new[]
        {
            "Date",
            "UnInt",
            "Bit_Digit",
            "BitBin",
            "Chr5",
            "ASCII",
            "Unicode",
            "String5",
            "String7",
            "String16"
        };

        public TdlPropertyDataType(string propLine, ref int startIndex, ref int sepIndex)
        {
            // The width comes first, and a non-numeric value makes int.Parse throw.
            NumberOfBits = int.Parse(TdlFile.GetNextField(propLine, ref startIndex, ref sepIndex));
            DataType = TdlFile.GetNextField(propLine, ref startIndex, ref sepIndex);
            bool isenum = true;
            if (string.Compare(DataType, "ConRelRes", StringComparison.InvariantCultureIgnoreCase) == 0 ||
                string.Compare(DataType, "ConRes", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                // Both numbers parse with the invariant culture, so the decimal separator is
                // always '.' whatever the machine's settings.
                FloatStartValue =
                    double.Parse(TdlFile.GetNextField(propLine, ref startIndex, ref sepIndex),
                        CultureInfo.InvariantCulture);
                FloatTolerance =
                    double.Parse(TdlFile.GetNextField(propLine, ref startIndex, ref sepIndex),
                        CultureInfo.InvariantCulture);

                isenum = false;
            }
            else
            {
                // The match ignores case, so "UNINT" and "UnInt" both count as known.
                if (KnownPropertyTypes.Any(knownTypes =>
                    string.Compare(DataType, knownTypes, StringComparison.InvariantCultureIgnoreCase) == 0))
                    isenum = false;
            }

            IsEnum = isenum;
        }
    }
}
