/*
 * Loads a text script for one device family, checks its keywords line by line, and turns them into
 * an ordered list of steps that later run against data supplied from outside. The constructor does
 * all the parsing up front. NexCommand then runs steps from where the last call stopped until it
 * reaches a memory command, returns that command's bytes, and resumes after it on the next call.
 * Between calls, LoadData replaces the current data that the checksum, skip, switch,
 * byte-collecting and basic TEDS steps read. All steps share one FamilyData object, so results
 * build up across calls and are read back through GetBytes and GetBasicTeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DalleVex.TEDS.Properties;

namespace DalleVex.TEDS
{
    public class FamilyCodeFile
    {
        /// <summary>
        /// Header values read from the script; only the constructor sets them, and it requires at
        /// least one of Device and iButton.
        /// </summary>
        public readonly string Device;
        public readonly string iButton;
        public readonly string Description;
        /// <summary>
        /// -1 marks PAGES or PAGESIZE as not yet read; the constructor uses this to reject a second
        /// occurrence and to require both by the end.
        /// </summary>
        public readonly int Pages = -1;
        public readonly int PageSize = -1;
        /// <summary>
        /// Shared state handed to every step, carrying the current data, the checksum and the
        /// collected output across NexCommand calls.
        /// </summary>
        private readonly FamilyData _familyData;
        /// <summary>
        /// Position of the next step to run in _objects; it is kept between NexCommand calls and is
        /// not moved past a step that throws.
        /// </summary>
        private int _cmdIndex;
        private BasicTeds _basicTeds;

        /// <summary>
        /// Steps in file order. Header keywords add nothing here, and each STARTCMD..ENDCMD block
        /// becomes a single entry.
        /// </summary>
        private readonly List<FcObject> _objects = new List<FcObject>();
        private readonly string _shortName;

        /// <summary>
        /// Keywords are matched against the upper-cased first token of a line, so scripts may write
        /// them in any case.
        /// </summary>
        private const string FamilyCodeKw = "FAMILYCODE";
        private const string DeviceKw = "DEVICE";
        private const string iButtonKw = "IBUTTON";
        private const string DescKw = "DESCRIPTION";
        private const string PagesKw = "PAGES";
        private const string PageSizeKw = "PAGESIZE";
        private const string ClearBytesKw = "CLEARBYTES";
        private const string ClearCsKw = "CLEARCS";
        private const string AddToCsKw = "ADDTOCS";
        private const string VerifyCsKw = "VERIFYCS";
        private const string AddtoBytesKw = "ADDTOBYTES";
        private const string SkipBytesKw = "SKIPBYTES";
        private const string StartCmdKw = "STARTCMD";
        private const string SkipKw = "SKIP";
        private const string WriteKw = "WRITE";
        private const string ReadKw = "READ";
        private const string EndCmdKw = "ENDCMD";
        private const string SwitchKw = "SWITCH";
        private const string EndSwitchKw = "ENDSWITCH";
        private const string CaseKw = "CASE";
        private const string EndCaseKw = "ENDCASE";
        private const string BasicTedsKw = "BASICTEDS";
        private const string EndFamilyCodeKw = "ENDFAMILYCODE";
        /// <summary>
        /// Selector bytes of the SWITCH steps currently being run, innermost on top; CASE steps
        /// compare against the top value.
        /// </summary>
        private readonly Stack<byte> _switchValues = new Stack<byte>();
        private bool _completed;

        /// <summary>
        /// Builds the file name from the id as two-digit uppercase hex, e.g. 45 gives 0x2D.fdl. It
        /// looks in the alternate folder when one is given and otherwise in the TEDS folder.
        /// Parsing finishes inside the constructor, so the streams can close on return; a missing
        /// file raises an exception naming the full path.
        /// </summary>
        public static FamilyCodeFile LoadFamilyCodeForDevice(int deviceId, string alternateFilePath = null)
        {
            var shortName = $"0x{deviceId:X02}.fdl";

            string tedsFolder = TedsUtils.GetTedsFolder();
            if(!string.IsNullOrEmpty(alternateFilePath))
            {
                tedsFolder = alternateFilePath;
            }
            string filePath = Path.Combine(tedsFolder, shortName);
            if (File.Exists(filePath))
            {
                using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader reader = new StreamReader(file))
                    {
                        return new FamilyCodeFile(deviceId, reader);
                    }
                }
            }
            throw new Exception(string.Format(Resources.TedsDeviceNotSupported, filePath));
        }

        /// <summary>
        /// Reads the script to its end, adding a step for each keyword and tracking nesting with
        /// local flags, then checks for the required keywords. Every error, including those from
        /// the end checks, is rethrown with the file name and the number of the last line read.
        /// </summary>
        public FamilyCodeFile(int deviceId, StreamReader reader)
        {
            _shortName = $"0x{deviceId:X02}.fdl";
            _cmdIndex = 0;
            var lineNumber = 0;
            _familyData = new FamilyData();
            // The memory command open between STARTCMD and ENDCMD; null outside such a block.
            FcMemCommand memCmd = null;
            var ff = false;
            var completeFile = false;
            var basicTeds = false;
            var addToBytes = false;
            // switchIsActive and needsSwitchParent make sure only CASE or ENDSWITCH follows SWITCH
            // or ENDCASE, and that CASE follows only those two; switchLevel counts open switches.
            var switchIsActive = false;
            var needsSwitchParent = false;
            var switchLevel  = 0;

            try
            {
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine();
                    lineNumber++;

                    if (!string.IsNullOrEmpty(line))
                        line = line.TrimStart();

                    // Lines whose first non-blank characters are // are comments and are passed
                    // over without any of the checks below.
                    if (!line.StartsWith("//"))
                    {
                        var isLineExempt = false;

                        // needsSwitchParent is still true from a preceding SWITCH or ENDCASE, so
                        // this line stays flagged unless CASE or ENDSWITCH clears the flags below.
                        if (needsSwitchParent)
                            switchIsActive = true;

                        // Splitting on single spaces means two spaces in a row add an empty token,
                        // which ArgumentCountCheck counts as an argument.
                        var tokens = line.Split(' ');
                        var keyword = tokens[0].ToUpper();
                        var argCount = tokens.Length - 1;
                        switch (keyword)
                        {
                            case FamilyCodeKw:
                                ArgumentCountCheck(keyword, argCount, 1);
                                if (ff)
                                    throw new Exception(MultipleKeywords(keyword));

                                // Quotes are stripped and the id must equal the requested device;
                                // an unparsable value reads as 0 through ParseInt.
                                if (ParseInt(tokens[1].Replace("\"", string.Empty)) != deviceId)
                                    throw new Exception(Resources.FdlDeviceIdError);

                                ff = true;
                                break;
                            case DeviceKw:
                                ArgumentCountCheck(keyword, argCount, 1);
                                Device = tokens[1].Replace("\"", string.Empty);
                                break;
                            case iButtonKw:
                                ArgumentCountCheck(keyword, argCount, 1);
                                iButton = tokens[1].Replace("\"", string.Empty);
                                break;
                            case DescKw:
                                // Takes the text between the first two quotes, so the description
                                // may hold spaces and skips ArgumentCountCheck; a line with no
                                // quote at all is rejected.
                                var val = line.Split('"');
                                if (val.Length < 2)
                                    throw new Exception(MissingArgument(keyword));

                                Description = val[1];
                                break;
                            case PagesKw:
                                ArgumentCountCheck(keyword, argCount, 1);
                                if (Pages > -1)
                                    throw new Exception(MultipleKeywords(keyword));

                                Pages = ParseInt(tokens[1]);
                                break;
                            case PageSizeKw:
                                ArgumentCountCheck(keyword, argCount, 1);
                                if (PageSize > -1)
                                    throw new Exception(MultipleKeywords(keyword));

                                PageSize = ParseInt(tokens[1]);
                                break;
                            case ClearCsKw:
                                ArgumentCountCheck(keyword, argCount);
                                _objects.Add(new FcClearCs(_familyData));
                                break;
                            case AddToCsKw:
                                ArgumentCountCheck(keyword, argCount);
                                _objects.Add(new FcAddToCs(_familyData));
                                break;
                            case VerifyCsKw:
                                ArgumentCountCheck(keyword, argCount);
                                _objects.Add(new FcVerifyCs(_familyData));
                                break;
                            case AddtoBytesKw:
                                ArgumentCountCheck(keyword, argCount);
                                _objects.Add(new FcAddToBytes(_familyData));
                                addToBytes = true;
                                break;
                            case SkipBytesKw:
                                ArgumentCountCheck(keyword, argCount, 1);
                                _objects.Add(new FcSkipBytes(_familyData, ParseInt(tokens[1])));
                                break;
                            case ClearBytesKw:
                                ArgumentCountCheck(keyword, argCount);
                                _objects.Add(new FcClearBytes(_familyData));
                                break;
                            case StartCmdKw:
                                ArgumentCountCheck(keyword, argCount);
                                if (memCmd != null)
                                    throw new Exception(MultipleKeywords(keyword));

                                // The command takes Pages and PageSize as they stand at this line,
                                // so they must be read before STARTCMD for READ PAGESIZE to get
                                // the real size; otherwise -1 is cast to byte 0xFF.
                                memCmd = new FcMemCommand(Pages, PageSize);
                                // Exempt lines pass the check below that rejects any other keyword
                                // while a command is open.
                                isLineExempt = true;
                                break;
                            case SkipKw:
                            case WriteKw:
                            case ReadKw:
                                if (memCmd != null)
                                    memCmd.Add(line);
                                else
                                    throw new Exception(string.Format(Resources.FdlKeyWordOutsideError, keyword, StartCmdKw, EndCmdKw));

                                isLineExempt = true;
                                break;
                            case EndCmdKw:
                                ArgumentCountCheck(keyword, argCount);
                                if (memCmd == null)
                                    throw new Exception(string.Format(Resources.FdlKeyWordMissingError, EndCmdKw, StartCmdKw));

                                // The finished block becomes a single step. ENDCMD is not exempt,
                                // but memCmd is already null when the open-command check runs.
                                _objects.Add(memCmd);
                                memCmd = null;
                                break;
                            case SwitchKw:
                                ArgumentCountCheck(keyword, argCount, 1);
                                // The number is the index into the current data of the byte that
                                // the following CASE steps will test.
                                _objects.Add(new FcSwitch(ParseInt(tokens[1]), _familyData));
                                needsSwitchParent = true;
                                switchLevel++;
                                break;
                            case EndSwitchKw:
                                ArgumentCountCheck(keyword, argCount);
                                _objects.Add(new FcEndSwitch());
                                needsSwitchParent = false;
                                switchIsActive = false;
                                switchLevel--;
                                break;
                            case CaseKw:
                                ArgumentCountCheck(keyword, argCount, 1);
                                // A CASE directly after SWITCH or ENDCASE adds a step and clears
                                // both flags. Anywhere else it sets only switchIsActive, which the
                                // check after the switch statement rejects.
                                if (!needsSwitchParent)
                                {
                                    switchIsActive = true;
                                }
                                else
                                {
                                    _objects.Add(new FcCase(ParseInt(tokens[1])));
                                    needsSwitchParent = false;
                                    switchIsActive = false;
                                }
                                break;
                            case EndCaseKw:
                                ArgumentCountCheck(keyword, argCount);
                                _objects.Add(new FcEndCase());
                                // After ENDCASE only another CASE or ENDSWITCH is allowed; the
                                // next line enforces this.
                                needsSwitchParent = true;
                                break;
                            case BasicTedsKw:
                                ArgumentCountCheck(keyword, argCount);
                                _objects.Add(new FcBasicTeds(_familyData));
                                basicTeds = true;
                                break;
                            case EndFamilyCodeKw:
                                ArgumentCountCheck(keyword, argCount);
                                if (!ff)
                                    throw new Exception(string.Format(Resources.FdlKeyWordWithoutError, EndFamilyCodeKw, FamilyCodeKw));

                                // Lines after ENDFAMILYCODE are still parsed and added as steps.
                                _objects.Add(new FcEndFamilyCode());
                                completeFile = true;
                                break;
                            default:
                                throw new Exception(string.Format(Resources.FdlKeyWordUnknownError, keyword));
                        }

                        // This runs after the keyword is handled, so the first non-comment line
                        // can pass only if it is FAMILYCODE.
                        if (!ff)
                            throw new Exception(string.Format(Resources.FdlKeyWordFirstRequiredError, FamilyCodeKw));

                        if (memCmd != null && !isLineExempt)
                            throw new Exception(string.Format(Resources.FdlKeyWordNotPermittedError, keyword, StartCmdKw));

                        // switchIsActive without needsSwitchParent comes from a CASE that did not
                        // follow SWITCH or ENDCASE.
                        if ((switchIsActive) && !(needsSwitchParent))
                            throw new Exception(string.Format(Resources.FdlKeyWordsNotFollowError, keyword, SwitchKw, EndCaseKw));

                        // Both flags still set means a keyword other than CASE or ENDSWITCH came
                        // right after SWITCH or ENDCASE.
                        if ((switchIsActive) && needsSwitchParent)
                            throw new Exception(string.Format(Resources.FdlKeyWordNotPermittedError, keyword, SwitchKw));
                    }
                }

                // These checks run after the last line, so the line number in their errors is the
                // count of lines read.
                if (_objects.Count == 0)
                    throw new Exception(Resources.FdlNoKeyWordsFoundError);

                if (Pages == -1)
                    throw new Exception(MissingKeyword(PagesKw));

                if (PageSize == -1)
                    throw new Exception(MissingKeyword(PageSizeKw));

                if (!completeFile)
                    throw new Exception(MissingKeyword(EndFamilyCodeKw));

                if (!basicTeds)
                    throw new Exception(MissingKeyword(BasicTedsKw));

                if (!addToBytes)
                    throw new Exception(MissingKeyword(AddtoBytesKw));

                if (string.IsNullOrEmpty(Device) && string.IsNullOrEmpty(iButton))
                    throw new Exception(string.Format(Resources.FdlKeyWordsMinError, DeviceKw, iButtonKw));

                // More ENDSWITCH lines than SWITCH lines leaves the level below zero.
                if (switchLevel < 0)
                    throw new Exception(string.Format(Resources.FdlKeyWordWithoutError, EndSwitchKw, SwitchKw));

            }
            catch (Exception ex)
            {
                // Wraps every parse error with the file name and line number, keeping the original
                // as the inner exception.
                throw new Exception(string.Format(Resources.FdlFileParseError, _shortName, lineNumber, ex.Message), ex);
            }
        }

        private string MissingArgument(string keyword)
        {
            return string.Format(Resources.FdlMissingArgsError, keyword);
        }

        private string MissingKeyword(string keyword)
        {
            return string.Format(Resources.FdlMissingKeywordsError, keyword);
        }

        private string MultipleKeywords(string keyword)
        {
            return string.Format(Resources.FdlMultipleKeywordsError, keyword);
        }

        /// <summary>
        /// Compares the number of tokens after the keyword with the expected count; when none are
        /// expected, any extra token fails. E.g. "PAGES 4 8" gives 2 against 1 and reports 1 too
        /// many.
        /// </summary>
        private void ArgumentCountCheck(string keyword, int argCount, int expected = 0)
        {
            if (argCount < expected)
                throw new Exception(MissingArgument(keyword));

            if (argCount > expected)
                throw new Exception(string.Format(Resources.FdlTooManyArgsError, keyword, argCount - expected));
        }

        /// <summary>
        /// Decodes the bytes copied by the last BASICTEDS step that ran. Until that step has run
        /// the buffer is empty, leaving BasicTeds no bits to read.
        /// </summary>
        public BasicTeds GetBasicTeds(bool is1_0 = true)
        {
            _basicTeds = new BasicTeds(_familyData.BasicTeds.ToArray(), is1_0);
            return _basicTeds;
        }

        /// <summary>
        /// Returns a new array of everything ADDTOBYTES steps have appended since the last
        /// CLEARBYTES.
        /// </summary>
        public byte[] GetBytes
        {
            get { return _familyData.Bytes.ToArray(); }
        }

        /// <summary>
        /// Runs steps from the saved position until it reaches a memory command, then returns that
        /// command's bytes with the position moved past it. When the steps run out it returns the
        /// single byte 0, and it does the same on every later call. Errors are rethrown with the
        /// file name.
        /// </summary>
        public byte[] NexCommand()
        {
            var memCmd = new[] { (byte)0 };

            try
            {
                while (_cmdIndex < _objects.Count)
                {

                    _objects[_cmdIndex].Execute();

                    // Remembers the byte of the current data that the following CASE steps of this
                    // SWITCH test, until its ENDSWITCH.
                    if (_objects[_cmdIndex] is FcSwitch)
                    {
                        var fcSwitch = (_objects[_cmdIndex] as FcSwitch);
                        _switchValues.Push(_familyData.TempBytes[fcSwitch.Index]);
                    }

                    // ENDSWITCH drops its SWITCH's byte, so after a nested switch the outer
                    // switch's byte is back on top.
                    if (_objects[_cmdIndex] is FcEndSwitch)
                        _switchValues.Pop();

                    // When the CASE value does not match, steps are passed over up to its own
                    // ENDCASE, past any SWITCH nested in it, which is left as the current step so
                    // the increment below moves past it.
                    if (_objects[_cmdIndex] is FcCase && ((_objects[_cmdIndex] as FcCase).Value != _switchValues.Peek()))
                    {
                        // Counts SWITCH steps opened and closed during the scan so that an ENDCASE
                        // inside a nested switch does not end it. Skipped SWITCH and ENDSWITCH
                        // steps are not run, so the value stack stays balanced.
                        var nested = 0;
                        while (_cmdIndex < _objects.Count)
                        {
                            if (_objects[_cmdIndex] is FcSwitch)
                                nested++;
                            if (_objects[_cmdIndex] is FcEndSwitch)
                                nested--;
                            if (_objects[_cmdIndex] is FcEndCase && nested == 0)
                            {
                                _objects[_cmdIndex].Execute();
                                break;
                            }

                            _cmdIndex++;
                        }
                    }

                    if (_objects[_cmdIndex] is FcMemCommand)
                    {
                        // Moves past the command before leaving the loop so the next call resumes
                        // at the following step; Execute has already checked that the command is
                        // not empty.
                        memCmd = (_objects[_cmdIndex] as FcMemCommand).Command;
                        _cmdIndex++;
                        break;
                    }

                    if (_objects[_cmdIndex] is FcEndFamilyCode)
                    {
                        // Execution does not stop here; steps after ENDFAMILYCODE still run in the
                        // same call.
                        _completed = true;
                    }

                    _cmdIndex++;
                }

            }
            catch (Exception ex)
            {
                throw new Exception(string.Format(Resources.FdlFileExecutionError, _shortName, ex.Message), ex);
            }

            return memCmd;
        }

        /// <summary>
        /// Replaces the current data that the steps run by the next NexCommand call will read.
        /// </summary>
        public void LoadData(byte[] data)
        {
            _familyData.LoadData(data);
        }

        public bool IsComplete
        {
            get { return _completed; }
        }

        /// <summary>
        /// Reads text prefixed with 0x as hex and anything else as a decimal integer. Text that
        /// fails to parse gives 0, because TryParse sets result to 0 on failure; e.g. "0x1F" gives
        /// 31, "12" gives 12 and "x" gives 0.
        /// </summary>
        private static int ParseInt(string value)
        {
            var result = 0;

            if (value.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
            {
                int.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result);
            }
            else
            {
                int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
            }

            return result;
        }

        #region FC Objects

        /// <summary>
        /// A step built from one keyword. Execute either acts on the shared FamilyData, checks it
        /// and throws, or does nothing when the step only marks structure for NexCommand.
        /// </summary>
        private abstract class FcObject
        {
            public abstract void Execute();
        }

        /// <summary>
        /// Running byte sum since the last Clear, held as an int so each added byte counts in full.
        /// </summary>
        private class CheckSum
        {
            private int _cs;

            public CheckSum()
            {
                _cs = 0;
            }

            public void Clear()
            {
                _cs = 0;
            }

            public void Add(byte[] data)
            {
                for (var i = 0; i < data.Length; i++)
                    _cs += data[i];
            }

            /// <summary>
            /// Passes when the low 8 bits of the sum are zero; e.g. bytes 0x10 and 0xF0 sum to
            /// 0x100 and pass.
            /// </summary>
            public bool Verify()
            {
                var value = (byte)(_cs & 0xFF);
                return value == 0;
            }

        }

        private class FcClearCs : FcObject
        {
            private FamilyData _data;

            public FcClearCs(FamilyData data)
            {
                _data = data;
            }

            public override void Execute()
            {
                _data.CheckSum.Clear();
            }
        }

        private class FcAddToCs : FcObject
        {
            private FamilyData _data;

            public FcAddToCs(FamilyData data)
            {
                _data = data;
            }

            /// <summary>
            /// Adds every current data byte to the checksum; empty data is treated as an error
            /// rather than adding nothing.
            /// </summary>
            public override void Execute()
            {
                if (_data.TempBytes.Count > 0)
                    _data.CheckSum.Add(_data.TempBytes.ToArray());
                else
                    throw new Exception(Resources.FdlChecksumAddError);
            }
        }

        private class FcVerifyCs : FcObject
        {
            private FamilyData _data;

            public FcVerifyCs(FamilyData data)
            {
                _data = data;
            }

            public override void Execute()
            {
                // Does not clear the sum, so a later VERIFYCS without CLEARCS checks a total that
                // includes earlier data.
                if (!_data.CheckSum.Verify())
                    throw new Exception(Resources.FdlChecksumVerifyError);
            }
        }

        private class FcAddToBytes : FcObject
        {
            private FamilyData _data;

            public FcAddToBytes(FamilyData data)
            {
                _data = data;
            }

            /// <summary>
            /// Appends the current data to the collected output; empty data raises an error.
            /// </summary>
            public override void Execute()
            {
                if (_data.TempBytes.Count > 0)
                    _data.Bytes.AddRange(_data.TempBytes.ToArray());
                else
                    throw new Exception(Resources.FdlDataAddError);
            }
        }

        private class FcSkipBytes : FcObject
        {
            private FamilyData _data;
            private int _skipped;

            public FcSkipBytes(FamilyData data, int skipped)
            {
                _data = data;
                _skipped = skipped;
            }

            /// <summary>
            /// Drops the first _skipped bytes of the current data, allowing any count from 0 to the
            /// data length. E.g. data 1,2,3,4 with SKIPBYTES 1 leaves 2,3,4, which shifts the
            /// indexes that later SWITCH steps use.
            /// </summary>
            public override void Execute()
            {
                if ((_skipped < 0) || (_skipped > _data.TempBytes.Count))
                    throw new Exception(string.Format(Resources.FdlSkipCountError, _skipped));

                var size = _data.TempBytes.Count - _skipped;
                var bytesLeft = new byte[size];
                Array.Copy(_data.TempBytes.ToArray(), _skipped, bytesLeft, 0, size);
                _data.LoadData(bytesLeft);
            }
        }

        private class FcClearBytes : FcObject
        {
            private FamilyData _data;

            public FcClearBytes(FamilyData data)
            {
                _data = data;
            }

            /// <summary>
            /// Empties the collected output read through GetBytes, leaving the current data
            /// unchanged.
            /// </summary>
            public override void Execute()
            {
                _data.Bytes.Clear();
            }
        }

        private class FcSwitch : FcObject
        {
            public readonly int Index;
            private readonly FamilyData _data;

            public FcSwitch(int index, FamilyData data)
            {
                Index = index;
                _data = data;
            }

            /// <summary>
            /// Only validates the data; NexCommand reads the byte at Index after this returns
            /// without throwing. E.g. SWITCH 2 needs at least three data bytes.
            /// </summary>
            public override void Execute()
            {
                if (_data.TempBytes.Count == 0)
                    throw new Exception(Resources.FdlSwitchError);

                if ((Index < 0) || (Index >= _data.TempBytes.Count))
                    throw new Exception(string.Format(Resources.FdlSwitchIndexError, Index));
            }
        }

        /// <summary>
        /// ENDSWITCH, CASE, ENDCASE and ENDFAMILYCODE steps do nothing when run; NexCommand
        /// recognises them by type.
        /// </summary>
        private class FcEndSwitch : FcObject
        {
            public FcEndSwitch()
            {

            }

            public override void Execute()
            {

            }
        }

        private class FcCase : FcObject
        {
            public readonly int Value;

            public FcCase(int value)
            {
                Value = value;
            }

            public override void Execute()
            {

            }
        }

        private class FcEndCase : FcObject
        {
            public FcEndCase()
            {

            }

            public override void Execute()
            {

            }
        }

        private class FcEndFamilyCode : FcObject
        {
            public FcEndFamilyCode()
            {

            }

            public override void Execute()
            {

            }
        }

        private class FcBasicTeds : FcObject
        {
            private FamilyData _data;

            public FcBasicTeds(FamilyData data)
            {
                _data = data;
            }

            /// <summary>
            /// Replaces the basic TEDS buffer with a copy of the current data, which GetBasicTeds
            /// later decodes.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    _data.BasicTeds.Clear();
                    _data.BasicTeds.AddRange(_data.TempBytes.ToArray());
                }
                catch (Exception)
                {
                    throw new Exception(Resources.FdlNoDataTedsError);
                }
            }
        }

        /// <summary>
        /// Holds the encoded bytes of the SKIP, READ and WRITE lines of one STARTCMD block, in line
        /// order.
        /// </summary>
        private class FcMemCommand : FcObject
        {
            private List<byte> _cmd;
            private readonly int _pages;
            private readonly int _pageSize;

            public FcMemCommand(int pages, int pageSize)
            {
                _cmd = new List<byte>();
                _pages = pages;
                _pageSize = pageSize;
            }

            /// <summary>
            /// Rejects a block with no lines, as produced by STARTCMD directly followed by ENDCMD.
            /// </summary>
            public override void Execute()
            {
                if (_cmd.Count == 0)
                    throw new Exception(Resources.FdlNoDataMemoryError);
            }

            public byte[] Command
            {
                get { return _cmd.ToArray(); }
            }

            /// <summary>
            /// Appends one line's encoding: the ASCII letter S, R or W for the operation, then its
            /// operands as bytes with only their low 8 bits kept.
            /// </summary>
            public void Add(string cmds)
            {
                var arguments = cmds.Split(' ');
                var index = 0;
                var addr = 0;

                switch (arguments[0].ToUpperInvariant())
                {
                    // Any tokens after SKIP are ignored.
                    case SkipKw:
                        _cmd.Add(Convert.ToByte('S'));
                        break;
                    case ReadKw:
                        if (arguments.Length != 2)
                            throw new Exception(string.Format(Resources.FdlArgumentCountError, arguments.Length - 1, ReadKw));

                        _cmd.Add(Convert.ToByte('R'));
                        addr = 0;
                        // PAGESIZE as the operand uses the size captured when the block started;
                        // e.g. 32 gives byte 0x20.
                        if (arguments[1].Equals(PageSizeKw, StringComparison.InvariantCultureIgnoreCase))
                        {
                            _cmd.Add((byte)_pageSize);
                        }
                        else
                        {
                            addr = ParseInt(arguments[1]);
                            _cmd.Add((byte)addr);
                        }
                        break;
                    case WriteKw:
                        _cmd.Add(Convert.ToByte('W'));
                        // The first operand must equal the number of bytes after it. E.g. "WRITE 2
                        // 0x0A 0xFF" has 4 tokens, so length is 2, and it encodes as 0x57 0x02
                        // 0x0A 0xFF.
                        var length = arguments.Length - 2;
                        index = 1;

                        while (index < arguments.Length)
                        {
                            var arg = ParseInt(arguments[index]);
                            if ((index == 1) && (arg != length))
                                throw new Exception(string.Format(Resources.FdlArgumentBadError, arg));

                            _cmd.Add((byte)arg);
                            index++;
                        }
                        break;
                    default:
                        throw new Exception(string.Format(Resources.FdlCmdCreateError, arguments[0]));
                }
            }
        }

        #endregion FC Objects

        /// <summary>
        /// State shared by all steps of one script: the checksum, the collected output, the current
        /// data and the basic TEDS buffer.
        /// </summary>
        private class FamilyData
        {
            private readonly CheckSum _cs;
            private readonly List<byte> _bytes;
            private readonly List<byte> _tempBytes;
            private readonly List<byte> _basicTedsBytes;

            public FamilyData()
            {
                _cs = new CheckSum();
                _bytes = new List<byte>();
                _tempBytes = new List<byte>();
                _basicTedsBytes = new List<byte>();
            }

            /// <summary>
            /// Clears and refills the same list, so steps see the new data through the same
            /// TempBytes reference.
            /// </summary>
            public void LoadData(byte[] data)
            {
                _tempBytes.Clear();
                _tempBytes.AddRange(data);
            }

            public CheckSum CheckSum
            {
                get { return _cs; }
            }

            public List<byte> Bytes
            {
                get { return _bytes; }
            }

            public List<byte> TempBytes
            {
                get { return _tempBytes; }
            }

            public List<byte> BasicTeds
            {
                get { return _basicTedsBytes; }
            }
        }
    }
}
