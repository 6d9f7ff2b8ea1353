/*
 * Holds the outcome of an acquisition (the raw reply, the decoded basic data, which may be null,
 * and the family code) and turns it into a table for display.
 */
using System.Collections;
using System.Diagnostics;

namespace DalleVex.TEDS
{
    public class TedsAcquireResult
    {
        public TedsDataEventArgs TedsData { get; }
        public BasicTeds BasicData { get; }
        public TedsDataEventArgs.RunStatus Status => TedsData.Status;
        /// <summary>
        /// Valid means only that basic data was decoded.
        /// </summary>
        public bool IsValid => null != BasicData;
        public int Family { get; }

        public TedsAcquireResult()
        {
            BasicData = null;
            TedsData = new TedsDataEventArgs(TedsDataEventArgs.RunStatus.NotRun);
            Family = 0;
        }

        public TedsAcquireResult(BasicTeds basicData, TedsDataEventArgs tedsData, int family)
        {
            BasicData = basicData;
            TedsData = tedsData;
            Family = family;
        }

        public object[,] GetTabularData()
        {
            // Not-run is checked first, so the parameterless result, which also lacks basic data,
            // reports "Not Measured" rather than "Not Found".
            if (TedsData.Status == TedsDataEventArgs.RunStatus.NotRun)
                return new object[,] { { "Microphone", "Not Measured"} };
            if (!IsValid)
                return new object[,] { { "Microphone", "Not Found"} };
            return BasicData.GetTabularData();
        }

        private void DumpBits(string name)
        {
            // BitArray orders bits from the lowest bit of each byte, so each byte prints least
            // significant bit first.
            var bitArray = new BitArray(TedsData.Data);
            Trace.WriteLine($"{name} T_bits:' ");
            foreach (bool bit in bitArray) // this won't be very efficient, but it should be ok for debugging.
                Trace.Write(bit ? "1" : "0");
            Trace.WriteLine(string.Empty);
            Trace.Write($"{name} bytes: ");
            foreach (var b in TedsData.Data)
                Trace.Write($"{b:x2} ");
            Trace.WriteLine(string.Empty);
        }
    }
}
