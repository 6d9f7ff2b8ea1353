/*
 * Loads a device's TDL template file and turns it into a tree of TDL objects that decode a TEDS
 * bit stream into name/value pairs. The constructor reads line by line and keeps a stack of open
 * SELECTCASE, CASE and STRUCTARRAY blocks. Each % property line or new block is attached to the
 * block on top of the stack, or to the top level when none is open. ENUMERATE lines become lookup
 * tables that ParseDataBlock hands to the objects as they read bits. Any parse problem is rethrown
 * with the file name and line number.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DalleVex.TEDS
{
    public class TdlFile
    {
        public readonly int VersionNumber;
        public readonly int ManufacturerId;
        public readonly int IdNumberOfBits;
        public readonly int TemplateId;
        public readonly string Description;

        /// <summary>
        /// _shortName is static, so all instances share it, and the parse error message reports the
        /// name set by the latest LoadTdlForDevice call.
        /// </summary>
        private static string _shortName;
        private const string TemplateKw = "TEMPLATE";
        private const string EndTemplateKw = "ENDTEMPLATE";
        private const string TdlVersionNumberKw = "TDL_VERSION_NUMBER";
        private const string SelectCaseKw = "SELECTCASE";
        private const string EndSelectKw = "ENDSELECT";
        private const string CaseKw = "CASE";
        private const string EndCaseKw = "ENDCASE";
        private const string PercentKw = "%";
        private const string AbstractKw = "ABSTRACT";
        private const string PhysicalUnitKw = "PHYSICAL_UNIT";
        private const string SpacingKw = "SPACING";
        private const string UgidKw = "UGID";
        private const string StructArrayKw = "STRUCTARRAY";
        private const string EndStructArrayKw = "ENDSTRUCTARRAY";
        private const string EnumerateKw = "ENUMERATE";
        private const string CommentKw = "//";

        /// <summary>
        /// Looks for "&lt;deviceId&gt;.tdl" in alternatePath when given, otherwise in the TEDS
        /// folder; e.g. device 1234 reads "1234.tdl". A missing file throws with the full path in
        /// the message.
        /// </summary>
        public static TdlFile LoadTdlForDevice(int deviceId, string alternatePath = null)
        {
            _shortName = $"{deviceId}.tdl";
            string path = TedsUtils.GetTedsFolder();
            if (alternatePath != null)
            {
                path = alternatePath;
            }
            path = Path.Combine(path, _shortName);
            if (File.Exists(path))
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader reader = new StreamReader(fs))
                    {
                        return new TdlFile(reader);
                    }
                }
            }
            throw new Exception(string.Format(Properties.Resources.TdlFileNotFoundError, path));
        }

        private readonly List<TdlObject> _objects = new List<TdlObject>();
        private readonly List<TdlEnum> _enums = new List<TdlEnum>();

        private TdlFile(StreamReader reader)
        {
            Stack<TdlObject> objStack = new Stack<TdlObject>();
            // i counts every physical line read, blank ones included, so the line number in an
            // error message matches the file.
            int i = 0;
            bool headerDone = false;
            bool footerDone = false;

            // stuff for tracking select
            int unclosedSelects = 0;
            int unclosedCases = 0;

            try
            {
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();
                    i++;
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        line = line.TrimStart();
                        string[] f = line.Split(' ');
                        // Keywords are compared upper-cased, so "case" and "CASE" are the same.
                        // The line is split on single spaces after leading white space is removed.
                        string keyword = f[0].ToUpper();
                        // % property lines are handled before the switch and attached to the
                        // innermost open block.
                        if (keyword.StartsWith(PercentKw))
                        {
                            TdlObject o = (objStack.Count > 0) ? objStack.Peek() : null;
                            TdlProperty p = new TdlProperty(line);
                            if (o != null)
                            {
                                o.AddObject(p);
                            }
                            else
                            {
                                _objects.Add(p);
                            }
                            continue;
                        }

                        // Only a line whose first token begins with "//" is skipped as a comment
                        // here.
                        if (keyword.StartsWith(CommentKw))
                        {
                            continue;
                        }

                        switch (keyword)
                        {
                            case TemplateKw:
                                // format Template <manufacturer id>.<#of bits in ID>.<template id> <quoted description> 
                                int startIndex = 0;
                                int sepIndex = -1;
                                ManufacturerId = int.Parse(GetNextField(line, ref startIndex, ref sepIndex).Split(' ')[1]);
                                IdNumberOfBits = int.Parse(GetNextField(line, ref startIndex, ref sepIndex));
                                TemplateId = int.Parse(GetNextField(line, ref startIndex, ref sepIndex));
                                Description = GetNextField(line, ref startIndex, ref sepIndex).Replace("\"", string.Empty);

                                headerDone = true;
                                break;

                            // This and the other empty cases accept the keyword and ignore the
                            // rest of the line.
                            case AbstractKw:
                                break;

                            case TdlVersionNumberKw:
                                // Takes the second space-separated word, e.g. "TDL_VERSION_NUMBER
                                // 2" gives 2. A doubled space leaves an empty word, and int.Parse
                                // throws.
                                VersionNumber = int.Parse(f[1]);
                                break;

                            case PercentKw:
                                break;

                            case PhysicalUnitKw:
                                break;

                            case SpacingKw:
                                break;

                            // A SELECTCASE becomes the new innermost block and is recorded with
                            // its line number.
                            case SelectCaseKw:
                                unclosedSelects++;
                                TdlObject curr = (objStack.Count > 0) ? objStack.Peek() : null;
                                TdlSelectCase s = new TdlSelectCase(line, i);
                                objStack.Push(s);
                                if (curr != null)
                                {
                                    curr.AddObject(s);
                                }
                                else
                                {
                                    _objects.Add(s);
                                }
                                break;

                            // END keywords pop whatever block is on top. The counters only check,
                            // once the file is read, that opens and closes balance in total.
                            case EndSelectKw:
                                unclosedSelects--;
                                objStack.Pop();
                                break;

                            // A CASE must sit inside an open block; with an empty stack, Peek
                            // throws and the error is reported with this line number.
                            case CaseKw:
                                unclosedCases++;
                                TdlCase c = new TdlCase(line);
                                objStack.Peek().AddObject(c);
                                objStack.Push(c);
                                break;

                            case EndCaseKw:
                                unclosedCases--;
                                objStack.Pop();
                                break;

                            case UgidKw:
                                break;

                            // A STRUCTARRAY opens a block like SELECTCASE but is not counted by
                            // the balance checks below.
                            case StructArrayKw:
                                TdlObject co = (objStack.Count > 0) ? objStack.Peek() : null;
                                TdlStructArray sa = new TdlStructArray(line);
                                objStack.Push(sa);
                                if (co != null)
                                {
                                    co.AddObject(sa);
                                }
                                else
                                {
                                    _objects.Add(sa);
                                }
                                break;

                            case EndStructArrayKw:
                                objStack.Pop();
                                break;

                            // Enumerations are collected separately and are not part of the object
                            // tree.
                            case EnumerateKw:
                                _enums.Add(new TdlEnum(line));
                                break;

                            case CommentKw:
                                break;

                            // ENDTEMPLATE only marks the footer as seen; lines after it are still
                            // read and parsed.
                            case EndTemplateKw:
                                footerDone = true;
                                break;

                            // Any other first word is an error, so a misspelled keyword stops the
                            // load.
                            default:
                                throw new Exception($"Unknown Keyword {keyword}");
                        }
                    }
                }
                // Just a few sanity checks to make sure that some things are closed and defined
                if (!headerDone)
                {
                    throw new Exception($"Required {TemplateKw} not found");
                }
                if (!footerDone)
                {
                    throw new Exception($"Required {EndTemplateKw} not found");
                }
                if (unclosedSelects < 0)
                {
                    throw new Exception($"Missing {SelectCaseKw} keyword");
                }
                if (unclosedSelects > 0)
                {
                    throw new Exception($"Missing {EndSelectKw} keyword");
                }
                if (unclosedCases < 0)
                {
                    throw new Exception($"Missing {CaseKw} keyword");
                }
                if (unclosedCases > 0)
                {
                    throw new Exception($"Missing {EndCaseKw} keyword");
                }
            }
            catch (Exception ex)
            {
                // Every failure inside parsing, including int.Parse and stack errors, is wrapped
                // with the file name, the current line count and the inner message, and the
                // original is kept as InnerException.
                throw new Exception(string.Format(Properties.Resources.TdlFileParseError, _shortName, i, ex.Message), ex);
            }
        }

        /// <summary>
        /// Returns from the first enum whose name matches ignoring case. An unknown name throws,
        /// and an index outside the enum's values throws from the list.
        /// </summary>
        private string LookupEnumValue(string enumType, int index)
        {
            foreach (TdlEnum e in _enums)
            {
                if (string.Compare(e.Name, enumType, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return e.GetValue(index);
                }
            }
            throw new Exception($"enum type {enumType} not found");
        }

        /// <summary>
        /// Top-level objects are asked to read in file order, all from the same BitStream. The
        /// collected pairs become a rows-by-2 array of name and value, which is empty when nothing
        /// is reported.
        /// </summary>
        public object[,] ParseDataBlock(BitStream bits)
        {
            List<KeyValuePair<string, string>> elements = new List<KeyValuePair<string, string>>();
            foreach (var obj in _objects)
            {
                obj.Read(bits, (s1, s2) => elements.Add(new KeyValuePair<string, string>(s1, s2)), LookupEnumValue);
            }
            object[,] r = new object[elements.Count, 2];
            for (int i = 0; i < elements.Count; i++)
            {
                r[i, 0] = elements[i].Key;
                r[i, 1] = elements[i].Value;
            }
            return r;
        }

        /// <summary>
        /// Returns the next comma-separated field, trimmed, and moves the indexes along. Start with
        /// startIndex 0 and sepIndex -1. On the first call a "//" is not cut out. On later calls a
        /// trailing "//" comment is removed. Once the last field is returned startIndex is set to
        /// input.Length so loops can stop.
        /// </summary>
        internal static string GetNextField(string input, ref int startIndex, ref int sepIndex)
        {
            // The check uses startIndex as the previous call left it. The first call ends with
            // startIndex = sepIndex + 1 = 0, so the second call also skips stripping, and comments
            // are cut from the third field on. For "A,B,C//x" the calls return "A", "B", then "C".
            bool tryStripComment = startIndex > 0;//dont strip comments structarray's names should be global in scope

            startIndex = sepIndex + 1;
            sepIndex = input.IndexOf(",", startIndex);
            // With no comma left, the field runs to the end of the line.
            string f = (sepIndex >= 0) ? input.Substring(startIndex, sepIndex - startIndex).Trim() : input.Substring(startIndex).Trim();

            if (tryStripComment)
            {
                int commentIndex = f.IndexOf(CommentKw);
                if (commentIndex != -1)
                {
                    // Only the text from "//" on is cut, and the remainder is not trimmed again,
                    // so "C //x" gives "C ".
                    f = f.Substring(0, commentIndex);
                }
            }

            if (sepIndex == -1)
            {
                startIndex = input.Length;
            }
            return f;
        }
    }

    /// <summary>
    /// Holds one ENUMERATE line: a name and an ordered list of values indexed from 0.
    /// </summary>
    internal class TdlEnum
    {
        public readonly string Name;
        private readonly List<string> _values = new List<string>();

        public TdlEnum(string line)
        {
            int startIndex = 0;
            int sepIndex = -1;
            // The name is the first comma field after its first space. For ENUMERATE
            // Units,"V","Pa" the field "ENUMERATE Units" gives Units, and the values become V and
            // Pa with the quotes removed.
            Name = TdlFile.GetNextField(line, ref startIndex, ref sepIndex).Substring(line.IndexOf(' ') + 1);
            // This ends only because GetNextField sets startIndex to line.Length after the last
            // field. An enum line with no comma gets no values.
            while (startIndex < line.Length)
            {
                _values.Add(TdlFile.GetNextField(line, ref startIndex, ref sepIndex).Replace("\"", String.Empty));
            }
        }

        public IEnumerable<string> Values => _values;

        /// <summary>
        /// An index outside 0 to count-1 throws ArgumentOutOfRangeException from the list.
        /// </summary>
        public string GetValue(int index)
        {
            return _values[index];
        }
    }
}
