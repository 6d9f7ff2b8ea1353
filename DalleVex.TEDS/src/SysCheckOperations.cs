/*
 * Reads and rewrites a SysCheck block kept inside a TEDS mic's user data string. The block is a
 * "{:" ... "}" span of space-separated tokens carrying a Pid, reference values, Vf, Tc, Tc2, an
 * Env reading and command tokens. The scan-based entry points open a TedsRunner, call TedsScan for
 * the family code and pass it to the family-code variants. Every write goes through
 * RunSysCheckCommand, which reads the user data, requires a hex Pid, merges old fields with the
 * new command, splices the block back into the surrounding text and calls WriteUserData. Readers
 * split on single spaces, so doubled spaces become empty tokens that FindNextStringPart folds back
 * into padding.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;

namespace DalleVex.TEDS
{
    /// <summary>
    ///     Extension methods for sending commands to mics that support the SysCheck command language
    /// </summary>
    public static class SysCheckOperations
    {
        /// <summary>
        ///     Find SysCheck micprofile in user data
        /// </summary>
        /// <param name="userData"></param>
        public static bool VerifySysCheckMicFromUserData(string userData)
        {
            if (String.IsNullOrEmpty(userData))
            {
                return false;
            }
            // The "}" search starts just past "{:". If "{:" is missing, startIndex is -1 and the
            // search begins at 0, but the check below still rejects the data.
            int startIndex = userData.IndexOf(cmdStart, StringComparison.InvariantCultureIgnoreCase);
            int endInd = userData.IndexOf(cmdEnd, startIndex + 1, StringComparison.InvariantCultureIgnoreCase);
            // SysCheck mic tags not found
            if ((startIndex < 0) || (endInd < 0))
            {
                return false;
            }
            // Takes the text strictly between the tags, so "{:}" yields an empty string and is
            // rejected.
            string sysCheckMicInfo = userData.Substring(startIndex + cmdStart.Length, endInd - (startIndex + cmdStart.Length));
            if (String.IsNullOrEmpty(sysCheckMicInfo))
            {
                return false;
            }
            // Look for SysCheck mic cmds.
            string[] parts = sysCheckMicInfo.Split(' ');
            // E.g. "x {: Pid 00A1B2 RF 250 }" gives the inner tokens "", "Pid", "00A1B2", "RF",
            // "250", "", and the Pid value parses as hex, so the result is true.
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Equals(PidResponse, StringComparison.InvariantCultureIgnoreCase))
                {
                    // A Pid that is the last token is passed over and the scan goes on to any
                    // later Pid.
                    if (i + 1 < parts.Length)
                    {
                        // Only the first Pid that has a following token decides the result.
                        // FindNextStringPart skips empty tokens to reach the value, and the method
                        // returns whether that value parses, without looking further.
                        string tempSysCheckPid = FindNextStringPart(parts, ref i);
                        // Pid must be valid number
                        if (!Int32.TryParse(tempSysCheckPid, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out _))
                        {
                            return false;
                        }
                        // Valid Pid - must be an SysCheck mic
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Advances p past the current token and returns the next non-empty one, with one space
        /// added for each empty token skipped. It leaves p on that token, so the caller's loop
        /// resumes after it. For parts "RL", "", "", "94.0" and p 0 it returns "  94.0" with p 3.
        /// If only empty tokens remain, it returns just spaces, or an empty string at the very end,
        /// and leaves p at parts.Length.
        /// </summary>
        private static string FindNextStringPart(string[] parts, ref int p)
        {
            StringBuilder partBuilder = new StringBuilder();
            while (++p < parts.Length)
            {
                if (string.IsNullOrEmpty(parts[p]))
                {
                    partBuilder.Append(" ");
                }
                else
                {
                    partBuilder.Append(parts[p]);
                    break;
                }
            }
            return partBuilder.ToString();           
        }

        /// <summary>
        ///     Find a ref value in user data
        /// </summary>
        /// <param name="userData"></param>
        /// <param name="refType"></param>
        /// <param name="throwException"></param>
        private static double ParseRefValue(string userData, string refType, bool throwException)
        {
            // Scans the whole user data, not only the tagged block, and takes the first token
            // equal to refType ignoring case.
            string[] parts = userData.Split(' ');
            int indx = -1;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Equals(refType, StringComparison.InvariantCultureIgnoreCase))
                {
                    indx = i;
                    break;
                }
            }

            // A missing tag throws only when throwException is set. A tag that is the last token
            // yields NaN either way.
            if ((indx == -1) && throwException)
            {
                throw new Exception(String.Format(TedsUtils.SysCheckMissingValueError, refType));
            }

            if ((indx != -1) && (indx < (parts.Length - 1)))
            {
                // The value may carry leading spaces from skipped empty tokens; NumberStyles.Any
                // in ParseOrNan accepts leading white space.
                return ParseOrNan(FindNextStringPart(parts, ref indx));
            }

            return double.NaN;
        }

        /// <summary>
        /// Parses with the invariant culture, so "21.5" reads as 21.5 whatever the current culture.
        /// Anything unparseable, including an empty or all-space string, becomes NaN instead of
        /// throwing.
        /// </summary>
        private static double ParseOrNan(string dbl)
        {
            if (!double.TryParse(dbl, NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
            {
                return double.NaN;
            }
            return d;
        }

        /// <summary>
        ///     Retrieves environmental control reference values from the mic at the specified addr.  
        /// </summary>
        /// <param name="teds"></param>
        /// <param name="familyCode"></param>
        public static SysCheckEnvValues SysCheckGetEnvValues(this ITedsDataModule teds, int familyCode)
        {
            SysCheckUserData data = TedsAcquisition.ReadUserData(teds, familyCode);
            // Throws SysCheckMicNotFound when the block or its hex Pid is missing, and
            // SysCheckCommandError when no "Env" text is present.
            if (!VerifySysCheckMicFromUserData(data.userData))
            {
                throw new Exception(TedsUtils.SysCheckMicNotFound);
            }
            // Contains is case-sensitive, so the lowercase env token written by
            // BuildStartReadEnvCommand does not satisfy it; only the capitalised Env token does.
            if (!data.userData.Contains(EnvResponse))
            {
                throw new Exception(TedsUtils.SysCheckCommandError);
            }
            // Tc, Tc2 and Vf are required and throw when absent; the four reference values below
            // fall back to NaN instead.
            double thermistor1Value = ParseRefValue(data.userData, TC1, true);
            double thermistor2Value = ParseRefValue(data.userData, TC2, true);
            double vbatt = ParseRefValue(data.userData, VF, true);

            string[] parts = data.userData.Split(' ');
            double refTemp = ParseRefValue(data.userData, RT, false);
            double refFreq = ParseRefValue(data.userData, RF, false);
            double refLevel = ParseRefValue(data.userData, RL, false); 
            double refPress = ParseRefValue(data.userData, RP, false); 

            // Env is matched case-sensitively and its three values are read by position from the
            // next three tokens, so a doubled space before a value gives an empty token and NaN.
            // E.g. "Env 22.1 1013 45" gives 22.1, 1013 and 45 for temperature, pressure and
            // humidity.
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] == EnvResponse)
                {
                    return new SysCheckEnvValues(
                        ParseOrNan(parts[i + 1]), //envTemp
                        ParseOrNan(parts[i + 2]), //envPress
                        ParseOrNan(parts[i + 3]), //envHumidity                        
                        refLevel,
                        refTemp,                       
                        refPress,
                        refFreq,
                        thermistor1Value,
                        thermistor2Value,
                        vbatt);
                }
            }

            // Reached when "Env" occurs only inside a longer token, which passes the Contains
            // check but never equals a split token.
            throw new Exception(TedsUtils.SysCheckCommandError);
        }

        /// <summary>
        /// Token names used both when reading and when rewriting the block. The lowercase env and
        /// pid forms are what this code writes as a command or placeholder; the capitalised Env and
        /// Pid forms are what it reads back. DefaultFreq is the RF value written when neither the
        /// data nor the command sets one.
        /// </summary>
        private const string RL = "RL";
        private const string RF = "RF";
        private const string RT = "RT";
        private const string RP = "RP";
        private const string TC1 = "Tc";
        private const string TC2 = "Tc2";
        private const string VF = "Vf";
        private const string EnvCommand = "env";
        private const string EnvResponse = "Env";
        private const string DefaultFreq = "250";
        private const string PidResponse = "Pid";
        private const string PidCommand = "pid";
        private const int PidLength = 6;
        /// <summary>
        /// Block delimiters; any text before "{:" and after "}" is kept by
        /// CombineSysCheckCommandWithActualUserData.
        /// </summary>
        private const string cmdStart = "{:";
        private const string cmdEnd = "}";

        /// <summary>
        /// Instructs SysCheck to illuminates the LED for the specified times (ms).
        /// </summary>
        /// <param name="teds"></param>
        /// <param name="familyCode"></param>
        /// <param name="redTime"></param>
        /// <param name="greenTime"></param>
        /// <param name="blueTime"></param>
        public static void SysCheckEnableLed(this ITedsDataModule teds, int familyCode, int redTime, int greenTime, int blueTime)
        {
            // Writes with preserveEnvValue true, so a stored Env reading survives the LED command.
            string sysCheckCmd = BuildEnableLedCmd(redTime, greenTime, blueTime);
            RunSysCheckCommand(teds, familyCode, sysCheckCmd, true);
        }

        /// <summary>
        /// Each positive time becomes " r", " g" or " b" followed by the value capped at 600; zero
        /// or negative times are left out. E.g. (100, 0, 900) gives " r100 b600", and all zeros
        /// give an empty string.
        /// </summary>
        public static string BuildEnableLedCmd(int redTime, int greenTime, int blueTime)
        {
            StringBuilder cmdBuilder = new StringBuilder();
            if (redTime > 0)
            {
                cmdBuilder.AppendFormat(" r{0}", Math.Min(redTime, 600));
            }
            if (greenTime > 0)
            {
                cmdBuilder.AppendFormat(" g{0}", Math.Min(greenTime, 600));
            }
            if (blueTime > 0)
            {
                cmdBuilder.AppendFormat(" b{0}", Math.Min(blueTime, 600));
            }
            return cmdBuilder.ToString();
        }

        /// <summary>
        /// Instructs SysCheck to set the specified ref value to the mic
        /// </summary>
        /// <param name="teds"></param>
        /// <param name="familyCode"></param>
        /// <param name="refType"></param>
        /// <param name="refValue"></param>
        public static void SysCheckSetRefValue(this ITedsDataModule teds, int familyCode, string refType, string refValue)
        {           
            // If refType is RL, RT, RF, RP, Tc, Tc2 or Vf in exact case,
            // BuildSysCheckCommandString replaces the stored value. Any other refType and its
            // value are appended as plain command tokens.
            RunSysCheckCommand(teds, familyCode, refType + " " + refValue, true);
        }

        /// <summary>
        /// RL is always present; RF, RT and RP appear only when positive. Doubles are written with
        /// two decimals in the invariant culture and pressure as an integer. E.g. (94, 1000, 0,
        /// 101325) gives "RL 94.00 RF 1000.00 RP 101325".
        /// </summary>
        public static string SysCheckRefValuesCommand(double refLevel, double refFreq, double refTemp, int refPressure)
        {
            List<(string cmd, string val)> refValues = new List<(string cmd, string val)>();
            refValues.Add((cmd: RL, val: refLevel.ToString("F2", CultureInfo.InvariantCulture)));
            if (refFreq > 0)
            {
                refValues.Add((cmd: RF, val: refFreq.ToString("F2", CultureInfo.InvariantCulture)));
            }
            if (refTemp > 0)
            {
                refValues.Add((cmd: RT, val: refTemp.ToString("F2", CultureInfo.InvariantCulture)));
            }
            if (refPressure > 0)
            {
                refValues.Add((cmd: RP, val: refPressure.ToString()));
            }
            return BuildSysCheckRefValuesCmd(refValues);
        }

        /// <summary>
        /// Joins the pairs as "cmd val" separated by single spaces, with no leading or trailing
        /// space; an empty list gives an empty string.
        /// </summary>
        private static string BuildSysCheckRefValuesCmd(IEnumerable<(string cmd, string val)> refValues)
        {
            StringBuilder sysCheckCmd = new StringBuilder();
            foreach ((string cmd, string val) refVal in refValues)
            {
                if (sysCheckCmd.Length > 0)
                {
                    sysCheckCmd.Append(" ");
                }
                sysCheckCmd.Append(refVal.cmd + " " + refVal.val);
            }
            return sysCheckCmd.ToString();
        }

        /// <summary>
        /// Instructs SysCheck to retrieve the specified ref value from the mic
        /// </summary>
        /// <param name="teds"></param>
        /// <param name="familyCode"></param>
        /// <param name="refType"></param>
        /// <returns></returns>
        public static string SysCheckGetRefValue(this ITedsDataModule teds, int familyCode, string refType)
        {  
            SysCheckUserData data = TedsAcquisition.ReadUserData(teds, familyCode);
            if (!VerifySysCheckMicFromUserData(data.userData))
            {
                throw new Exception(TedsUtils.SysCheckMicNotFound);
            }
            // Searches the whole user data for the first token equal to refType ignoring case and
            // returns the next non-empty token, with any padding spaces in front. It returns an
            // empty string when the tag is absent, and spaces or an empty string when the tag is
            // the last token.
            string[] parts = data.userData.Split(' ');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Equals(refType, StringComparison.InvariantCultureIgnoreCase))
                {
                    return FindNextStringPart(parts, ref i);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Instructs SysCheck to enable or disable the signal generator in the mic at the specified addr.  
        /// </summary>
        /// <param name="teds"></param>
        /// <param name="familyCode"></param>
        /// <param name="enabled"></param>
        /// <param name="freq"></param>
        public static void SysCheckEnableGen(this ITedsDataModule teds, int familyCode, bool enabled, int freq)
        {
            // Disabling sends an empty command. BuildSysCheckCommandString keeps only known fields
            // from the old data, so an earlier f token is not carried into the rewritten block.
            string sysCheckCmd = enabled ? $" f {freq}" : string.Empty;
            RunSysCheckCommand(teds, familyCode, sysCheckCmd, true);
        }

        /// <summary>
        /// Instructs SysCheck to start an enviromental read operation at the specified addr.  
        /// </summary>
        /// <param name="teds"></param>
        /// <param name="sineFreq"></param>
        public static void StartReadEnv(this ITedsDataModule teds, int sineFreq = default(int))
        {
            // A failed scan or family code 0 throws SysCheckCommandError before anything is
            // written. The default sineFreq of 0 writes no f token.
            using (new TedsRunner(teds))
            {
                TedsDataEventArgs initialMicData = teds.TedsScan();
                if ((initialMicData.Status != TedsDataEventArgs.RunStatus.Success) || (initialMicData.Family == 0))
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }
                SysCheckStartReadEnv(teds, initialMicData.Family, sineFreq);
            }           
        }

        /// <summary>
        /// Instructs SysCheck to start an enviromental read operation at the specified addr.  
        /// </summary>
        /// <param name="teds"></param>
        /// <param name="familyCode"></param>
        /// <param name="sineFreq"></param>
        public static void SysCheckStartReadEnv(this ITedsDataModule teds, int familyCode, int sineFreq)
        {            
            string sysCheckCmd = BuildStartReadEnvCommand(sineFreq);
            // preserveEnvValue false drops any stored Env reading from the rewritten block, so the
            // old reading is no longer in the written data.
            RunSysCheckCommand(teds, familyCode, sysCheckCmd, false);
        }

        /// <summary>
        /// E.g. sineFreq 1000 gives " f 1000 env" followed by 14 spaces; zero or negative leaves
        /// out the f part. The trailing spaces split into empty tokens, and
        /// BuildSysCheckCommandString re-emits each as a single space, so that width is kept in the
        /// written block.
        /// </summary>
        public static string BuildStartReadEnvCommand(int sineFreq)
        {
            StringBuilder sysCheckCmd = new StringBuilder();
            if (sineFreq > 0)
            {
                sysCheckCmd.Append($" f {sineFreq}");
            }
            sysCheckCmd.Append($" {EnvCommand}");
            for (int i = 0; i < 14; i++)
            {
                sysCheckCmd.Append(" ");
            }
            return sysCheckCmd.ToString();
        }

        /// <summary>
        ///     Execute SysCheck command
        /// </summary>   
        /// <param name="familyCode"></param>
        /// <param name="cmd"></param>
        /// <param name="teds"></param>
        /// <param name="userData"></param>
        /// <param name="preserveEnvValue"></param>
        /// <exception cref="T:System.Exception"></exception>
        public static void RunSysCheckCommand(this ITedsDataModule teds, int familyCode, SysCheckUserData userData, string cmd, bool preserveEnvValue)
        {
            // userData supplies both the fields merged into the new block and the old value handed
            // to WriteUserData alongside the new string.
            string newUserData = BuildSysCheckCommandString(cmd, userData.userData, preserveEnvValue);
            // write userdata to tedsMic
            bool result = TedsAcquisition.WriteUserData(teds, familyCode, userData, newUserData);
            // A false result from WriteUserData becomes SysCheckCommandError; no retry is made.
            if (!result)
            {
                throw new Exception(TedsUtils.SysCheckCommandError);
            }
        }

        /// <summary>
        ///     Run SysCheck command
        /// </summary>       
        /// <param name="familyCode"></param>
        /// <param name="cmd"></param>
        /// <param name="preserveEnvValue"></param>
        public static void RunSysCheckCommand(this ITedsDataModule teds, int familyCode, string cmd, bool preserveEnvValue)
        {
            // Reads the user data on every call, so each command is merged with the data just
            // read.
            SysCheckUserData data = TedsAcquisition.ReadUserData(teds, familyCode);

            // verify Mic has SysCheck command from userdata
            if (!VerifySysCheckMicFromUserData(data.userData))
            {
                // Writing is refused unless a block with a hex Pid already exists; this path never
                // creates one.
                throw new Exception(TedsUtils.SysCheckMicNotFound);
            }
            teds.RunSysCheckCommand(familyCode, data, cmd, preserveEnvValue);
        }

        /// <summary>
        /// Builds the replacement block in two passes. The first pass copies known fields from the
        /// whole old user data; the second lets the command override them and collects its other
        /// tokens. The block is then written in a fixed order: Pid or a pid placeholder, RF, RL,
        /// RT, RP, Vf, Tc, Tc2, the remaining command tokens, the preserved Env reading and " }".
        /// Old tokens that are not among these fields, such as earlier r, g, b or f commands, are
        /// dropped.
        /// </summary>
        private static string BuildSysCheckCommandString(string cmd, string userData, bool preserveEnvValue)
        {
            // freq starts at DefaultFreq, so the block carries "RF 250" when neither the old data
            // nor the command sets RF.
            string envValue = string.Empty, level = string.Empty, freq = DefaultFreq, pres = string.Empty, temp = string.Empty, vbatt = string.Empty, thermistor1Value = string.Empty, thermistor2Value = string.Empty, pid = string.Empty;

            string[] userDataParts = userData.Split(' ');
            // copy from userdata to new SysCheck commands

            for (int i = 0; i < userDataParts.Length; i++)
            {
                string userDataPart = userDataParts[i];
                // RL, RT, RF, RP and Env match case-sensitively here, while Pid, Tc, Tc2 and Vf in
                // the default branch match in any case. A later occurrence of a field overwrites
                // an earlier one.
                switch (userDataPart)
                {
                    case RL:
                        level = FindNextStringPart(userDataParts, ref i);
                        break;
                    case RT:
                        temp = FindNextStringPart(userDataParts, ref i);
                        break;
                    case RF:
                        freq = FindNextStringPart(userDataParts, ref i);
                        break;
                    case RP:
                        pres = FindNextStringPart(userDataParts, ref i);
                        break;
                    // Without preserveEnvValue, the Env token is skipped but its three values are
                    // not consumed; they fall to the default branch as unknown tokens and are
                    // ignored.
                    case EnvResponse:
                        if (preserveEnvValue)
                        {
                            // Each value keeps any padding FindNextStringPart gathers, so "Env
                            // 22.1 1013 45" is copied as " Env 22.1 1013 45".
                            envValue = " " + userDataPart + " " + FindNextStringPart(userDataParts, ref i) + " " + FindNextStringPart(userDataParts, ref i) + " " + FindNextStringPart(userDataParts, ref i);
                        }
                        break;

                    default:
                        if (userDataPart.Equals(PidResponse, StringComparison.InvariantCultureIgnoreCase))
                        {
                            pid = FindNextStringPart(userDataParts, ref i);
                        }
                        else if (userDataPart.Equals(TC1, StringComparison.InvariantCultureIgnoreCase))
                        {
                            thermistor1Value = FindNextStringPart(userDataParts, ref i);
                        }
                        else if (userDataPart.Equals(TC2, StringComparison.InvariantCultureIgnoreCase))
                        {
                            thermistor2Value = FindNextStringPart(userDataParts, ref i);
                        }
                        else if (userDataPart.Equals(VF, StringComparison.InvariantCultureIgnoreCase))
                        {
                            vbatt = FindNextStringPart(userDataParts, ref i);
                        }
                        break;
                }
            }

            // build cmd
            StringBuilder cmdBuilder = new StringBuilder(cmdStart);
            StringBuilder newCmdBuilder = new StringBuilder();
            // Every field token in the command, Tc, Tc2 and Vf included, matches case-sensitively
            // and replaces the value from the old data. Other tokens, empty ones included, are
            // appended with a leading space, so the command " r100" (parts "" and "r100") adds "
            // r100".
            string[] parts = cmd.Split(' ');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                switch (part)
                {
                    case RL:
                        level = FindNextStringPart(parts, ref i);
                        break;
                    case RT:
                        temp = FindNextStringPart(parts, ref i);
                        break;
                    case RF:
                        freq = FindNextStringPart(parts, ref i);
                        break;
                    case RP:
                        pres = FindNextStringPart(parts, ref i);
                        break;
                    case TC1:
                        thermistor1Value = FindNextStringPart(parts, ref i);
                        break;
                    case TC2:
                        thermistor2Value = FindNextStringPart(parts, ref i);
                        break;
                    case VF:
                        vbatt = FindNextStringPart(parts, ref i);
                        break;
                    default:
                        newCmdBuilder.AppendFormat(" {0}", part);
                        break;
                }
            }

            // The Pid is kept only if its text, counting any padding spaces picked up, is exactly
            // PidLength characters. Otherwise "pid" and PidLength spaces are written in its place:
            // "00A1B2" is kept, but "A1B2" is replaced.
            if (!string.IsNullOrEmpty(pid) && (pid.Length == PidLength))
            {
                cmdBuilder.Append($" {PidResponse} {pid}");
            }
            else
            {
                cmdBuilder.Append($" {PidCommand} {NumSpaces(PidLength)}");
            }

            // Fields are written in this fixed order whatever order they had before, and empty
            // values are left out.
            if (!string.IsNullOrEmpty(freq))
            {
                cmdBuilder.Append($" {RF} {freq}");
            }

            if (!string.IsNullOrEmpty(level))
            {
                cmdBuilder.Append($" {RL} {level}");
            }

            if (!string.IsNullOrEmpty(temp))
            {
                cmdBuilder.Append($" {RT} {temp}");
            }

            if (!string.IsNullOrEmpty(pres))
            {
                cmdBuilder.Append($" {RP} {pres}");
            }

            if (!string.IsNullOrEmpty(vbatt))
            {
                cmdBuilder.Append($" {VF} {vbatt}");
            }

            if (!string.IsNullOrEmpty(thermistor1Value))
            {
                cmdBuilder.Append($" {TC1} {thermistor1Value}");
            }

            if (!string.IsNullOrEmpty(thermistor2Value))
            {
                cmdBuilder.Append($" {TC2} {thermistor2Value}");
            }

            // A command with no space, an empty one included, splits into fewer than two parts. It
            // is appended as-is rather than from newCmdBuilder, with no space added in front.
            if (parts.Length < 2)
            {
                cmdBuilder.Append(cmd);
            }
            else if (newCmdBuilder.Length > 0)
            {
                cmdBuilder.Append(newCmdBuilder);
            }


            // The Env reading goes after the command tokens, just before the closing " }".
            if (!string.IsNullOrEmpty(envValue))
            {
                cmdBuilder.Append(envValue);
            }

            cmdBuilder.Append(" }");
            // E.g. old block "{: Pid 00A1B2 RF 250 RL 94.00 Env 22 1013 45 }", command "RL 93.50"
            // and preserveEnvValue true give "{: Pid 00A1B2 RF 250 RL 93.50 Env 22 1013 45 }",
            // which is then spliced into the surrounding text.
            return CombineSysCheckCommandWithActualUserData(userData, cmdBuilder.ToString());
        }

        private static string NumSpaces(int numChars)
        {
            return new string(' ', numChars);
        }

        /// <summary>
        /// Replaces the old "{:" ... "}" span with the new block and keeps the text around it. E.g.
        /// "TMS-1 {: Pid 00A1B2 } tail" keeps the prefix "TMS-1 " and the suffix " tail", giving
        /// "TMS-1 " + block + " tail". A single space is added only where the neighbouring text
        /// does not already supply one.
        /// </summary>
        private static string CombineSysCheckCommandWithActualUserData(string oldUserData, string sysCheckCmd)
        {
            string userData = string.Empty, afterSysCheckData = string.Empty;
            int startInd = oldUserData.IndexOf(cmdStart, StringComparison.InvariantCultureIgnoreCase);
            int endInd = oldUserData.IndexOf(cmdEnd, startInd + 1, StringComparison.InvariantCultureIgnoreCase);
            // Only when neither tag is found is the old text treated as plain user data; it is
            // trimmed of surrounding white space and the block is appended after it.
            if ((startInd < 0) && (endInd < 0))
            {
                //If no SysCheck tags in userdata then trim it off
                //setup for no SysCheck data (example _<_DS>,TMS-008B,1-00000000<_/DS>_<00_00>_<01_00><02_02>_&_&_&_&_&_FF_FF_FF_FF_FF<09,AA,00000000,AABBCCDD,00000000,3,0,0,2><07,<00_00_00_00_00_01_01>>)
                int start = -1;
                for (int i = 0; i < oldUserData.Length && start < 0; i++ )
                {
                    if (!char.IsWhiteSpace(oldUserData, i)) {
                        start = i;
                    }
                }
                int end = -1;
                if (start >= 0)
                {
                    for (int i = oldUserData.Length - 1; i >= 0 && end < 0; i--)
                    {
                        if (!char.IsWhiteSpace(oldUserData, i))
                        {
                            end = i;
                        }
                    }
                }
                // end - start > 0 needs at least two characters from the first to the last
                // non-space, so a single-character remainder is dropped.
                if (start >= 0 && end - start > 0)
                {
                    userData = oldUserData.Substring(start, end + 1 - start);
                }
            }
            else
            {
                // Text before "{:" is kept only when the tag is not at position 0. Text after the
                // first "}" that follows it becomes the suffix.
                if ((startInd > 0) && (endInd < oldUserData.Length))
                {
                    userData = oldUserData.Substring(0, startInd);
                }
                if (endInd < oldUserData.Length)
                {
                    afterSysCheckData = oldUserData.Substring(endInd + 1);
                }
            }

            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(userData))
            {
                sb.Append(userData);
                if (!userData.EndsWith(" ", StringComparison.InvariantCultureIgnoreCase))
                {
                    sb.Append(' ');
                }
            }

            // When the block begins with the prefix text, that part is cut so it is not written
            // twice. With an empty prefix, StartsWith is true and the whole block is kept.
            sb.Append(sysCheckCmd.StartsWith(userData) ? sysCheckCmd.Substring(userData.Length) : sysCheckCmd);

            if (!string.IsNullOrEmpty(afterSysCheckData))
            {
                if (!afterSysCheckData.StartsWith(" ", StringComparison.InvariantCultureIgnoreCase))
                {
                    sb.Append(" ");
                }
                sb.Append(afterSysCheckData);
            }
            return sb.ToString();
        }

        /// <summary>
        ///     Read Environmental Data From TedsMic
        /// </summary>
        /// <param name="teds"></param>
        /// <param name="sineFreq"></param>
        public static SysCheckEnvValues ReadEnv(this ITedsDataModule teds, int sineFreq = default(int))
        {
            // Uses two TedsRunner scopes: the first scans and writes the env command, and the
            // second reads the result back. Each scope is disposed in finally even when the scan
            // or write throws, and that exception leaves the method before the wait.
            TedsRunner runner = new TedsRunner(teds);
            TedsDataEventArgs e;
            try
            {
                //Scan tedsMic connected to the addr
                e = teds.TedsScan();

                if ((e.Status != TedsDataEventArgs.RunStatus.Success) || (e.Family == 0))
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }

                SysCheckStartReadEnv(teds, e.Family, sineFreq);
            }
            finally
            {
                runner?.Dispose();
            }

            // Waits three seconds outside any TedsRunner scope before reading. If no Env token is
            // in the user data by then, SysCheckGetEnvValues throws SysCheckCommandError.
            Thread.Sleep(3000);

            runner = new TedsRunner(teds);
            try
            {
                // Reuses the family code from the first scan rather than scanning again.
                return SysCheckGetEnvValues(teds, e.Family);
            }
            finally
            {
                runner?.Dispose();
            }
        }

        /// <summary>
        ///     Enable Led
        /// </summary>
        /// <param name="teds"></param>
        /// <param name="redTime"></param>
        /// <param name="greenTime"></param>
        /// <param name="blueTime"></param>
        public static void EnableLed(this ITedsDataModule teds, int redTime, int greenTime, int blueTime)
        {
            // Follows the same pattern as the other scan-based entry points. It scans within a
            // TedsRunner scope, rejects a failed scan or family 0 with SysCheckCommandError, then
            // passes the family code on.
            using (new TedsRunner(teds))
            {
                TedsDataEventArgs e = teds.TedsScan();
                if ((e.Status != TedsDataEventArgs.RunStatus.Success) || (e.Family == 0))
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }

                SysCheckEnableLed(teds, e.Family, redTime, greenTime, blueTime);
            }
        }

        /// <summary>
        ///     Set Ref Value to Mic
        /// </summary>
        /// <param name="teds"></param>
        /// <param name="refType"></param>
        /// <param name="refValue"></param>
        public static void SetRefValue(this ITedsDataModule teds, string refType, string refValue)
        {
            using (new TedsRunner(teds))
            {
                TedsDataEventArgs e = teds.TedsScan();
                if ((e.Status != TedsDataEventArgs.RunStatus.Success) || (e.Family == 0))
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }

                SysCheckSetRefValue(teds, e.Family, refType, refValue);
            }
        }

        /// <summary>
        ///     Get RefType Value
        /// </summary>
        /// <param name="teds"></param>
        /// <param name="refType"></param>
        public static string GetRefValue(this ITedsDataModule teds, string refType)
        {
            // Returns an empty string for a tag that is not present rather than throwing.
            using (new TedsRunner(teds))
            {
                TedsDataEventArgs e = teds.TedsScan();
                if ((e.Status != TedsDataEventArgs.RunStatus.Success) || (e.Family == 0))
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }

                return SysCheckGetRefValue(teds, e.Family, refType);
            }
        }

        public static void EnableGen(this ITedsDataModule teds, bool enabled, int freq)
        {
            // freq is used only when enabled is true.
            using (new TedsRunner(teds))
            {
                TedsDataEventArgs tedsData = teds.TedsScan();
                if ((tedsData.Status != TedsDataEventArgs.RunStatus.Success) || (tedsData.Family == 0))
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }

                SysCheckEnableGen(teds, tedsData.Family, enabled, freq);
            }
        }

        public static IEnumerable<SysCheckValue> ReadSysCheckValues(this ITedsDataModule teds, bool refValuesOnly)
        {
            using (new TedsRunner(teds))
            {
                TedsDataEventArgs tedsData = teds.TedsScan();
                if ((tedsData.Status != TedsDataEventArgs.RunStatus.Success) || (tedsData.Family == 0))
                {
                    // Unlike the other entry points, a failed scan here reports
                    // SysCheckMicNotFound.
                    throw new Exception(TedsUtils.SysCheckMicNotFound);
                }

                // ParseSysCheckValues builds a complete list before returning, so all reading and
                // parsing happens while the TedsRunner scope is still open.
                return ParseSysCheckValues(TedsAcquisition.ReadUserData(teds, tedsData.Family).userData, refValuesOnly);
            }
        }

        /// <summary>
        /// Lists values in the order their tags appear in the whole user data, then adds a
        /// reference entry for each of Level, Temperature, Frequency and Pressure never seen. These
        /// have an empty value, except Frequency, which gets DefaultFreq. E.g. "{: Pid 00A1B2 RF
        /// 1000 Env 22 1013 45 }" with refValuesOnly false yields Frequency (Ref) 1000, Temperature
        /// 22, Pressure 1013, Humidity 45, then empty Level (Ref), Temperature (Ref) and Pressure
        /// (Ref).
        /// </summary>
        public static IEnumerable<SysCheckValue> ParseSysCheckValues(string userData, bool refValuesOnly)
        {
            if (!VerifySysCheckMicFromUserData(userData))
            {
                throw new Exception(TedsUtils.SysCheckMicNotFound);
            }

            string[] part = userData.Split(' ');
            List<SysCheckValue> results = new List<SysCheckValue>();

            bool pressFound = false;
            bool tempFound = false;
            bool freqFound = false;
            bool levFound = false;

            for (int i = 0; i < part.Length; i++)
            {
                // Tags match case-sensitively, and each value is the very next token without
                // skipping empty ones, so a doubled space gives an empty value. A tag that repeats
                // adds one entry per occurrence.
                switch (part[i])
                {
                    case RL:
                        levFound = true;
                        results.Add(new SysCheckValue(SysCheckField.Level, part[++i], true));
                        break;
                    case RT:
                        tempFound = true;
                        results.Add(new SysCheckValue(SysCheckField.Temperature, part[++i], true));
                        break;
                    case RF:
                        freqFound = true;
                        results.Add(new SysCheckValue(SysCheckField.Frequency, part[++i], true));
                        break;
                    case RP:
                        pressFound = true;
                        results.Add(new SysCheckValue(SysCheckField.Pressure, part[++i], true));
                        break;

                    case EnvResponse:
                        // With refValuesOnly set, the Env values are not added, and their tokens
                        // are then passed over as unrecognised.
                        if (!refValuesOnly)
                        {
                            results.Add(new SysCheckValue(SysCheckField.Temperature, i < part.Length ? part[++i] : string.Empty, false));
                            results.Add(new SysCheckValue(SysCheckField.Pressure, i < part.Length ? part[++i] : string.Empty, false));
                            results.Add(new SysCheckValue(SysCheckField.Humidity, i < part.Length ? part[++i] : string.Empty, false));
                        }
                        break;
                }
            }

            if (!levFound)
            {
                results.Add(new SysCheckValue(SysCheckField.Level, string.Empty, true));
            }

            if (!tempFound)
            {
                results.Add(new SysCheckValue(SysCheckField.Temperature, string.Empty, true));
            }

            if (!freqFound)
            {
                results.Add(new SysCheckValue(SysCheckField.Frequency, DefaultFreq, true));
                freqFound = true;
            }

            if (!pressFound)
            {
                results.Add(new SysCheckValue(SysCheckField.Pressure, string.Empty, true));
            }

            return results;
        }
                                     
        /// <summary>
        /// Spaces out StartTeds and StopTeds calls. A Start that follows a Stop waits until 2000 ms
        /// have passed since that Stop, and a Stop that follows a Start waits until 1000 ms have
        /// passed since that Start. The two counters record how many such waits are still owed, so
        /// a first Start with no prior Stop runs at once. E.g. a Stop 400 ms after a Start sleeps
        /// 600 ms before calling StopTeds.
        /// </summary>
        public class TedsTimer
        {
            private readonly ITedsDataModule _teds;
            private readonly Stopwatch _stopwatch = new Stopwatch();
            private int analogModeCount;
            private int digitalModeCount;

            public TedsTimer(ITedsDataModule teds)
            {
                _teds = teds;
            }

            public void Start()
            {
                // The stopwatch was restarted by the last Stop, so ElapsedMilliseconds is the time
                // since that call returned.
                if (analogModeCount > 0)
                {
                    _stopwatch.Stop();
                    long sleep = 2000 - _stopwatch.ElapsedMilliseconds;
                    if (sleep > 0)
                    {
                        Thread.Sleep((int)sleep);
                    }
                    analogModeCount--;
                }
                _teds.StartTeds();
                digitalModeCount++;
                // Restarting after the call measures the next interval from the moment StartTeds
                // returned.
                _stopwatch.Reset();
                _stopwatch.Start();
            }

            public void Stop()
            {
                if (digitalModeCount > 0)
                {
                    _stopwatch.Stop();
                    long sleep = 1000 - _stopwatch.ElapsedMilliseconds;
                    if (sleep > 0)
                    {
                        Thread.Sleep((int)sleep);
                    }
                    digitalModeCount--;
                }
                _teds.StopTeds();
                analogModeCount++;
                _stopwatch.Reset();
                _stopwatch.Start();
            }
        }
    }
}
