/*
 * Takes the text between the first "{:" and the next "}" of a system check user data string and
 * splits it into space-separated tokens. Every command and reply keyword then searches that token
 * list from the start. Afterwards each public Keyword field shows through Parsed whether it was
 * found, and through its Args which values followed it. Cmd fields match lowercase tokens and
 * Reply fields match capitalised ones, because matching is case-sensitive.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace DalleVex.TEDS.SysCheckParser
{
    public class ParsedSysCheckUserData
    {
        #region Keywords

        // Input Keywords
        // ReSharper disable once InconsistentNaming
        public Keyword PidCmd = new Keyword("pid", new LiteralInt(NumberStyles.HexNumber));
        public Keyword EnvCmd = new Keyword("env");
        public Keyword TcCmd = new Keyword("tc");
        public Keyword Tc2Cmd = new Keyword("tc2");
        public Keyword FCmd = new Keyword("f");
        public Keyword GtoCmd = new Keyword("gto", new LiteralInt());
        public Keyword FwCmd = new Keyword("fw");
        public Keyword HwCmd = new Keyword("hw");
        public Keyword TCmd = new Keyword("t");
        public Keyword RCmd = new Keyword("r", new LiteralInt());
        public Keyword GCmd = new Keyword("g", new LiteralInt());
        public Keyword BCmd = new Keyword("b", new LiteralInt());
        [SuppressMessage("ReSharper","InconsistentNaming")]
        public Keyword XCmd = new Keyword("x", new LiteralInt());


        // Output Keywords
        public Keyword PidReply = new Keyword("Pid", new LiteralInt(NumberStyles.HexNumber));
        public Keyword EnvReply = new Keyword("Env", new LiteralDouble(), new LiteralDouble(), new LiteralDouble());
        public Keyword TcReply = new Keyword("Tc", new LiteralDouble());
        public Keyword Tc2Reply = new Keyword("Tc2", new LiteralDouble());
        public Keyword FReply = new Keyword("F");
        public Keyword FwReply = new Keyword("Fw", new LiteralDouble());
        public Keyword HwReply = new Keyword("Hw", new LiteralDouble());
        public Keyword TReply = new Keyword("T", new LiteralDouble());
        public Keyword RReply = new Keyword("R", new LiteralInt());
        public Keyword GReply = new Keyword("G", new LiteralInt());
        public Keyword BReply = new Keyword("B", new LiteralInt());
        [SuppressMessage("ReSharper","InconsistentNaming")]
        public Keyword XReply = new Keyword("X", new LiteralInt());
        public Keyword RL = new Keyword("RL", new LiteralDouble());
        public Keyword RF = new Keyword("RF", new LiteralDouble());
        public Keyword RT = new Keyword("RT", new LiteralDouble());
        public Keyword RP = new Keyword("RP", new LiteralDouble());

        #endregion


        /// <summary>
        /// Lists every keyword field once. The order does not change the results, because the
        /// tokenizer is reset before each keyword searches.
        /// </summary>
        private Keyword[] AllKeywords()
        {
            return new[]
            {
                PidCmd, PidReply,
                EnvCmd, EnvReply,
                TcCmd, TcReply,
                Tc2Cmd, Tc2Reply,
                FCmd, FReply,
                GtoCmd,
                FwCmd, FwReply,
                HwCmd, HwReply,
                TCmd, TReply,
                RCmd, RReply,
                GCmd, GReply,
                BCmd, BReply,
                XCmd, XReply,
                RL, RF, RT, RP
            };
        }

        /// <summary>
        /// Attempts to parse the supplied user data string
        /// </summary>
        /// <param name="userData">System Check user data string</param>
        /// <param name="parsedData">Output of parsed data</param>
        /// <returns>True if data was parsed, else False</returns>
        public static bool ParseSysCheckUserData(string userData, out ParsedSysCheckUserData parsedData)
        {
            // A new instance is made on every call, failing ones included, because each Keyword
            // can be parsed only once.
            parsedData = new ParsedSysCheckUserData();

            if (string.IsNullOrEmpty(userData))
            {
                return false;
            }

            var start = userData.IndexOf("{:", System.StringComparison.InvariantCultureIgnoreCase);
            // The closing brace is searched for from just after the opening marker. When "{:" is
            // missing, start is -1 and this search begins at 0, but the check below still rejects
            // the string.
            var end = userData.IndexOf("}", start + 1, System.StringComparison.InvariantCultureIgnoreCase);
            if (start < 0 || end < 0)
            {
                return false;
            }

            // Example: "x {: pid 1A Env 20.5 101.3 45 } y" gives start 2 and end 30, so the
            // substring starts at 4 with length 26 and trims to "pid 1A Env 20.5 101.3 45".
            var dataString = userData.Substring(start + ("{:".Length), end - (start + ("{:".Length))).Trim();
            // "{:}" or "{:   }" arrives here with nothing left after trimming, so the call fails.
            if (string.IsNullOrEmpty(dataString))
            {
                return false;
            }

            var commandKeywords = parsedData.AllKeywords();
            var tokenizer = new Tokenizer(dataString);

            // In the example above, PidCmd finds "pid" and hands "1A" to its HexNumber-style
            // argument, and EnvReply finds "Env" and reads three doubles. Keywords whose token is
            // absent scan to the end and stay unparsed.
            for (int i = 0; i < commandKeywords.Length; i++)
            {
                commandKeywords[i].Parse(tokenizer);
                tokenizer.Reset();
            }


            // True only means that a non-empty bracketed section was found. It holds even when no
            // keyword matched, so callers check each keyword's Parsed flag.
            return true;
        }
    }
}
