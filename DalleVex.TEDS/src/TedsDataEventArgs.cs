using System;
using System.Diagnostics;

namespace DalleVex.TEDS
{
    [Serializable]
    public class TedsDataEventArgs : EventArgs
    {
        public enum ReplyType
        {
            Unknown = 0,
            RunReply,
            ScanReply,
        };

        public enum RunStatus
        {
            Success = 0,
            ParseError,
            BufferOverflow,
            NotRun,
            UnknownFamily,
            Unknown
        };

        public ReplyType Reply { get; private set; }
        public RunStatus Status { get; private set; }
        public byte[] Data { get; private set; }
        public int Count { get; private set; }
        public int Family { get; private set; }

        public TedsDataEventArgs(RunStatus status)
        {
            Status = status;
            Data = null;
            Family = 0;
            Count = 0;
        }

        public TedsDataEventArgs(ReplyType reply, byte[] data)
        {
            // replyType is 0x80 for Read Reply and 0x81 for Scan Reply
            // Read reply for run, parse data and write to file if successful
            // Scan reply for Scan, parse data and write to file
            Reply = reply;
            // The first reply byte was stripped earlier, so data index 0 is the status for a run
            // reply and the count for a scan reply.
            switch (reply)
            {
                case ReplyType.RunReply:
                    // When parsing the Run reply the first byte is 0x80, second byte is success/fail pass/fail codes
                    // Sample teds localtion = 7,1 ( byte 3)
                    // byte 0 - replyType 80 Run reply
                    // byte 1 -  0x80 Success. Action Tedscmd or Run was successful
                    //              0x81 Parse Error.Response from Tedscmd or Run read might be corrupt or data does not match 
                    //              0x82 Buffer Overflow Error
                    // byte 2.. - rest of data on the Tedsbus

                    Data = null;
                    // Everything after the status byte becomes the payload; a reply of only the
                    // status leaves it null.
                    int dataCount = data.Length - 1;
                    if (dataCount > 0)
                    {
                        Data = new byte[dataCount];
                        Array.Copy(data, 1, Data, 0, dataCount);
                    }
                    // The status byte is 0x80-based on the wire and RunStatus is 0-based.
                    Status = (RunStatus)(data[0] - 0x80);
                    Family = 0;
                    Count = 0;
                    break;

                case ReplyType.ScanReply:
                    // When parsing the Scan reply the first byte is 0x81.
                    // byte 0 - replyType 81 Scan. This is 1 byte and set to 0x81 if Scan is successful. It is 0x80 if unsuccessful.
                    // byte 1 - count of the TEDS scan results.This is also 1 byte.
                    // byte 2 - family code,the ID of sensor attached and its also 1 byte. Scan Reply is 3 bytes total.
                    // Read this above in the Scan command if its successful in TedsScan

                    Count = data[0];
                    // Unsuccessful scans are screened out before this point, so this branch always
                    // reports success.
                    Status = RunStatus.Success; // Bad status is processed earlier
                    Family = data[1];
                    Data = null;
                    break;

                default:
                    Debug.Assert(false);
                    Status = RunStatus.Unknown;
                    Data = null;
                    Family = 0;
                    Count = 0;
                    break;
            }
        }
    }
}
