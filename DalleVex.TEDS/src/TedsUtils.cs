/*
 * Maps the variable names of two microphone channels to values in a two-column TEDS table, where
 * each row holds a key in column 0 and its value in column 1. LookupTedsVariable checks that the
 * requested name belongs to the requested channel and picks the resource string for that field. It
 * passes that string to FindValue, which returns the value of the first row whose key starts with
 * it. Resource-backed properties supply the field keys and error texts. GetTedsFolder locates a
 * TEDS directory beside the executing assembly, and two enums list system check acceptance levels
 * and result fields.
 */
using System;
using System.IO;
using System.Reflection;

// ReSharper disable InconsistentNaming

namespace DalleVex.TEDS
{
    public static class TedsUtils
    {
        // Property Name Strings
        private const string ManufacturerId1   = "Mic1ManufacturerId";
        private const string ManufacturerName1 = "Mic1ManufacturerName";
        private const string ModelNumber1      = "Mic1ModelNumber";
        private const string VersionLetter1    = "Mic1VersionLetter";
        private const string VersionNumber1    = "Mic1VersionNumber";
        private const string SerialNumber1     = "Mic1SerialNumber";
        private const string Sensitivity1      = "Mic1Sensitivity";
        private const string RefFrequency1     = "Mic1RefFrequency";
        private const string CalibrationDate1  = "Mic1CalibrationDate";
        private const string CalibrationInitials1 = "Mic1CalibrationInitials";
        private const string CalibrationPeriod1 = "Mic1CalibrationPeriod";

        /// <summary>
        /// The channel 2 names mirror the channel 1 set field for field. The digit in each name is
        /// what LookupTedsVariable compares with the channel number.
        /// </summary>
        private const string ManufacturerId2   = "Mic2ManufacturerId";
        private const string ManufacturerName2 = "Mic2ManufacturerName";
        private const string ModelNumber2      = "Mic2ModelNumber";
        private const string VersionLetter2    = "Mic2VersionLetter";
        private const string VersionNumber2    = "Mic2VersionNumber";
        private const string SerialNumber2     = "Mic2SerialNumber";
        private const string Sensitivity2      = "Mic2Sensitivity";
        private const string RefFrequency2     = "Mic2RefFrequency";
        private const string CalibrationDate2  = "Mic2CalibrationDate";
        private const string CalibrationInitials2 = "Mic2CalibrationInitials";
        private const string CalibrationPeriod2 = "Mic2CalibrationPeriod";

        // Measurement Variable Lists
        public static readonly string[] TedsMeasurementVariables1 = {ManufacturerId1,ManufacturerName1,ModelNumber1,VersionLetter1,VersionNumber1,SerialNumber1,Sensitivity1,RefFrequency1,CalibrationDate1,CalibrationInitials1,CalibrationPeriod1};
        public static readonly string[] TedsMeasurementVariables2 = {ManufacturerId2,ManufacturerName2,ModelNumber2,VersionLetter2,VersionNumber2,SerialNumber2,Sensitivity2,RefFrequency2,CalibrationDate2,CalibrationInitials2,CalibrationPeriod2};

        /// <summary>
        /// Gets the full path to the TEDS folder beside the executing assembly,
        /// or an empty string if it does not exist
        /// </summary>
        /// <returns></returns>
        public static string GetTedsFolder()
        {
            // Location is the path of the loaded assembly file, so this is the folder that holds
            // it. A null or empty directory falls through to the empty result.
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!string.IsNullOrEmpty(path))
            {
                var tedsPath = Path.Combine(path, "TEDS");
                if (!string.IsNullOrEmpty(tedsPath) && Directory.Exists(tedsPath))
                {
                    return tedsPath;
                }
            }

            // Callers get an empty string, not null, when the folder is missing.
            return string.Empty;
        }

        /// <summary>
        /// Look up value object[i,1] of the first row whose object[i,0] starts with string key
        /// </summary>
        /// <param name="data"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string FindValue(object[,] data, string key)
        {
            // A null table or an empty key gives an empty string, the same as finding no row, so
            // callers cannot tell these cases apart.
            if (!string.IsNullOrEmpty(key) && data != null)
            {
                var rows = data.GetLength(0);
                for (var i = 0; i < rows; i++)
                {
                    // Every column 0 cell must be a non-null string for this cast and StartsWith
                    // call. Because matching is by prefix, a key X also matches a row keyed XY,
                    // and the first such row wins.
                    if (((string)data[i,0]).StartsWith(key))
                    {
                        return (string)data[i,1];
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Field keys come from the assembly's resources, so their text is set there and not in
        /// code. LookupTedsVariable passes them to FindValue as prefixes.
        /// </summary>
        public static string TedsTemplateId               { get { return Properties.Resources.TedsTemplateId; } }
        public static string TedsManfId                   { get { return Properties.Resources.TedsManfId; } }
        public static string TedsManfName                 { get { return Properties.Resources.TedsManfName;} }
        public static string TedsModelNumber              { get { return Properties.Resources.TedsModelNumber;} }
        public static string TedsVersionLetter            { get { return Properties.Resources.TedsVersionLetter;} }
        public static string TedsVersionNumber            { get { return Properties.Resources.TedsVersionNumber;} }
        public static string TedsSerialNumber             { get { return Properties.Resources.TedsSerialNumber;} }
        public static string TedsSensitivity              { get { return Properties.Resources.TedsSensitivity;} }
        public static string TedsRefFreq                  { get { return Properties.Resources.TedsRefFreq;} }
        public static string TedsCalDate                  { get { return Properties.Resources.TedsCalDate;} }
        public static string TedsCalInitials             { get { return Properties.Resources.TedsCalInitials;} }
        public static string TedsCalPeriod                { get { return Properties.Resources.TedsCalPeriod;} }
        /// <summary>
        /// Message texts for parser and system check errors, also read from resources.
        /// </summary>
        public static string FdlNoKeyWordsFoundError      { get { return Properties.Resources.FdlNoKeyWordsFoundError; } }
        public static string FdlDeviceIdError             { get { return Properties.Resources.FdlDeviceIdError; } }
        public static string FdlMissingArgsError          { get { return Properties.Resources.FdlMissingArgsError; } }
        public static string SysCheckMicNotFound          { get { return Properties.Resources.SysCheckMicNotFound; } }
        public static string SysCheckCommandError         { get { return Properties.Resources.SysCheckCommandError; } }
        public static string SysCheckMissingValueError    { get { return Properties.Resources.SysCheckMissingValueError; } }
        /// <summary>
        /// The name of this property differs from the resource it reads,
        /// SysCheckUserDataExceedsMax.
        /// </summary>
        public static string SysCheckUserDataExceedsMaxMemoryError { get { return Properties.Resources.SysCheckUserDataExceedsMax; } }

        public static string LookupTedsVariable(object[,] data, string name, int channel)
        {
            // The channel number becomes text, so 2 becomes "2", and a name qualifies only if it
            // contains that text.
            var n = channel.ToString();

            var v = string.Empty;
            // Example: Mic2Sensitivity with channel 2 passes and reads the row for
            // TedsSensitivity. The same name with channel 1 fails this test and returns empty.
            if (name.Contains(n))
            {
                // The names of both channels share each case, because the channel has already been
                // checked. A name outside these eleven pairs leaves v empty.
                switch (name)
                {
                    case ManufacturerId1:
                    case ManufacturerId2:
                    {
                        v = FindValue(data, TedsManfId);
                        break;
                    }
                    case ManufacturerName1:
                    case ManufacturerName2:
                    {
                        v = FindValue(data, TedsManfName);
                        break;
                    }
                    case ModelNumber1:
                    case ModelNumber2:
                    {
                        v = FindValue(data, TedsModelNumber);
                        break;
                    }
                    case VersionNumber1:
                    case VersionNumber2:
                    {
                        v = FindValue(data, TedsVersionNumber);
                        break;
                    }
                    case VersionLetter1:
                    case VersionLetter2:
                    {
                        v = FindValue(data, TedsVersionLetter);
                        break;
                    }
                    case SerialNumber1:
                    case SerialNumber2:
                    {
                        v = FindValue(data, TedsSerialNumber);
                        break;
                    }
                    case Sensitivity1:
                    case Sensitivity2:
                    {
                        v = FindValue(data, TedsSensitivity);
                        break;
                    }
                    case RefFrequency1:
                    case RefFrequency2:
                    {
                        v = FindValue(data, TedsRefFreq);
                        break;
                    }
                    case CalibrationDate1:
                    case CalibrationDate2:
                    {
                        v = FindValue(data, TedsCalDate);
                        break;
                    }
                    case CalibrationInitials1:
                    case CalibrationInitials2:
                    {
                        v = FindValue(data, TedsCalInitials);
                        break;
                    }
                    case CalibrationPeriod1:
                    case CalibrationPeriod2:
                    {
                        v = FindValue(data, TedsCalPeriod);
                        break;
                    }

                }
            }
            
            // Empty is returned both when the name and channel do not match and when the table has
            // no matching row.
            return v;
        }
    }

    /// <summary>
    /// The members have no explicit values, so they are numbered 0 to 4 in declared order, and
    /// reordering them changes their numeric values.
    /// </summary>
    public enum SysCheckAcceptanceLevel
    {
        Point3dB,
        Point5dB,
        Point8dB,
        OnedB,
        OnePoint5dB
    }

    /// <summary>
    /// The members are numbered 0 to 5 in declared order, starting with Level as 0.
    /// </summary>
    public enum SysCheckField
    {
        Level,
        Deviation,
        Frequency,
        Temperature,
        Pressure,
        Humidity
    }
}
