/*
 * Finds a manufacturer name for a numeric id by a regex search of the manid.xdl text file in the
 * TEDS folder or an alternate folder. It returns "Unknown" when the file or the entry is missing.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace DalleVex.TEDS
{
    public class ManId
    {
        public static string LookupManName(int id, string alternateFilePath = null)
        {
            string tedsFolder = TedsUtils.GetTedsFolder();
            if(alternateFilePath != null)
            {
                tedsFolder = alternateFilePath;
            }
            string filePath = Path.Combine(tedsFolder, "manid.xdl");
            if (File.Exists(filePath))
            {
                // The id is written in uppercase hex without padding, so 10 gives "0xA," followed
                // by whitespace. The capture takes the rest of that line, and since '.' stops at
                // '\n', only a trailing '\r' needs trimming.
                var pattern = $"0x{id:X}," + "\\s+(.*)";
                var regEx = new Regex(pattern, RegexOptions.IgnoreCase);
                var data = File.ReadAllText(filePath);
                var match = regEx.Match(data);

                if(match.Success)
                {
                    return match.Groups[1].Value.TrimEnd(new[] { '\r' });
                }
            }
            return "Unknown";
        }
    }
}
