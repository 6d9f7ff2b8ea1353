/*
 * Drives a TEDS data module through its command interface to read and decode a sensor's memory and
 * to write standard data or packed user text back. Every entry point wraps its work in a
 * TedsRunner, so only the outermost call starts and stops the module. Reads go through a
 * family-code file that supplies commands, page count and page size, then through the TDL template
 * picked by the template ID. Writes send 8-byte blocks through a scratchpad sequence: write, read
 * back and compare, then copy. User text is stored as 7-bit characters directly after the template
 * data, behind a three-bit selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DalleVex.TEDS.Properties;

namespace DalleVex.TEDS
{
    public static class TedsAcquisition
    {
        /// <summary>
        /// Device name that user-data reads and writes require in the family-code file, compared
        /// ignoring case.
        /// </summary>
        private const string Ds2431 = "2431";
        private const byte ReadMemoryCommand = 0xf0;
        private const byte WriteScratchPadCommand = 0x0f;
        private const byte ReadScratchPadCommand = 0xaa;
        private const byte CopyScratchPadCommand = 0x55;

        public static TedsAcquireResult Acquire(this ITedsDataModule teds)
        {
            using (new TedsRunner(teds))
            {
                var tedsData = teds.TedsScan();
                // A zero family code means no device answered; either failure gives the empty
                // result, whose status reads as NotRun.
                if (tedsData.Status != TedsDataEventArgs.RunStatus.Success || tedsData.Family == 0)
                    return new TedsAcquireResult();

                var res = teds.ReadFamilyCodeAndTemplateData(tedsData.Family);
                if (!res.Valid)
                    return new TedsAcquireResult();

                return new TedsAcquireResult(res.Teds, res.TedsData, tedsData.Family);
            }
        }

        /// <summary>
        /// Returns the stream positioned just after the template data along with the decoded data,
        /// so ReadUserData can carry on reading from that point.
        /// </summary>
        private static (BitStream BitStream, BasicTeds Teds, TedsDataEventArgs TedsData, int Family, bool Valid) ReadFamilyCodeAndTemplateData(this ITedsDataModule teds, int familyCode)
        {
            using (new TedsRunner(teds))
            {
                TedsDataEventArgs result = null;
                var familyCodeFile = FamilyCodeFile.LoadFamilyCodeForDevice(familyCode, null);
                while (true)
                {
                    // A command is fetched before IsComplete is checked, and each reply's data is
                    // handed back to the file before the next command is fetched.
                    var cmd = familyCodeFile.NexCommand();
                    if (familyCodeFile.IsComplete)
                        break;

                    result = teds.TedsRun(cmd);
                    if (result.Status != TedsDataEventArgs.RunStatus.Success)
                        return (null, null, result, familyCode, false);
                    familyCodeFile.LoadData(result.Data);
                }

                var bits = new BitStream(familyCodeFile.GetBytes);

                // Layout read here: one skipped byte, a 2-bit device type that must be zero, then
                // an 8-bit template ID.
                bits.GetBitField(8); // skip byte 0
                int devType = bits.GetBitField(2);
                if (devType != 0)
                {
                    result = new TedsDataEventArgs(TedsDataEventArgs.RunStatus.ParseError);
                    return (null, null, result, familyCode, false);
                }

                int templateId = bits.GetBitField(8);
                var tedsObj = familyCodeFile.GetBasicTeds(templateId >= 25);
                tedsObj.Add(TedsUtils.TedsTemplateId, templateId);

                // The template ID also picks the TDL file that decodes the rest of the stream, and
                // each decoded row is added as a name/value pair.
                var tdlFile = TdlFile.LoadTdlForDevice(templateId, null);
                var data = tdlFile.ParseDataBlock(bits);
                for (int i = 0; i < data.GetLength(0); i++)
                    tedsObj.Add(data[i, 0], data[i, 1]);

                return (bits, tedsObj, result, familyCode, true);
            }
        }
        /// <summary>
        /// Returns every page including the checksum byte at each page start, or null when the scan
        /// or a page read fails.
        /// </summary>
        public static byte[] ReadTedsMemory(this ITedsDataModule teds)
        {
            using (new TedsRunner(teds))
            {
                var scanData = teds.TedsScan();
                // Only family code 45 is read; any other family, or a failed scan, gives null.
                if (scanData.Status != TedsDataEventArgs.RunStatus.Success || scanData.Family != 45)
                    return null;

                var allTeds = new List<byte>();
                var familyCodeFile = FamilyCodeFile.LoadFamilyCodeForDevice(scanData.Family, null);
                for (int page = 0; page < familyCodeFile.Pages; page++)
                {
                    // Checksum bytes are kept here, unlike in the user-data read, so the result
                    // mirrors memory page by page.
                    var memoryBytes = teds.ReadMemoryPage2431((byte)page, (byte)familyCodeFile.PageSize, true);
                    if (memoryBytes == null)
                        return null;
                    allTeds.AddRange(memoryBytes);
                }

                return allTeds.ToArray();
            }
        }

        /// <summary>
        /// Decodes the template, then, if the bits after it hold the selector pattern, reads the
        /// text stored past it; anything else gives empty data with the indices where the selector
        /// goes.
        /// </summary>
        public static SysCheckUserData ReadUserData(this ITedsDataModule teds, int familyCode)
        {
            using (new TedsRunner(teds))
            {
                var res = teds.ReadFamilyCodeAndTemplateData(familyCode);
                if (!res.Valid)
                    throw new Exception(TedsUtils.SysCheckCommandError);

                string model = res.Teds.LookupVariable(TedsUtils.TedsModelNumber);

                if (res.Family != 45)
                    throw new Exception(TedsUtils.SysCheckCommandError);

                var familyCodeFile = FamilyCodeFile.LoadFamilyCodeForDevice(res.Family, null);
                if (!familyCodeFile.Device.Equals(Ds2431, StringComparison.InvariantCultureIgnoreCase))
                    throw new Exception(TedsUtils.SysCheckCommandError);

                // machinery_mode_1_selector is the very next bit in the file after the parsed data...
                var selectorByteIndex = (8 + res.BitStream.Index / 8);
                var selectorBitIndex = res.BitStream.Index % 8;
                var captureBits = res.BitStream;

                // The selector is present when the next three bits are all set, the same 0x07 in 3
                // bits that PackTedsMemory writes; thanks to short-circuiting, nothing is read
                // when the stream is already at its end.
                if (captureBits.Index < captureBits.Count && captureBits.GetBitField(2) == 3 && captureBits.GetBitField(1) == 1)
                {
                    var allTeds = new List<byte>();
                    // Page 0 is skipped and each page is read without its checksum byte, so the
                    // text runs on across page boundaries; a failed page ends the loop and keeps
                    // what was read.
                    for (byte page = 1; page < familyCodeFile.Pages; page++)
                    {
                        var memoryBytes = teds.ReadMemoryPage2431(page, (byte)familyCodeFile.PageSize, false);
                        if (memoryBytes == null)
                            break;
                        allTeds.AddRange(memoryBytes);
                    }

                    var userDataStream = captureBits.AddBytes(allTeds.ToArray());
                    var versionLetter = res.Teds.LookupVariable(TedsUtils.TedsVersionLetter);
                    // A stored version value n becomes the letter 'A' + n − 1, so 1 gives 'A' and
                    // 3 gives 'C'.
                    char tedsVersionLetter = (char)('A' + byte.Parse(versionLetter) - 1);
                    var versionNumber = res.Teds.LookupVariable(TedsUtils.TedsVersionNumber);
                    char tedsVersionNumber = (char)('A' + byte.Parse(versionNumber) - 1);
                    string modelAndVersion = $"{model}{tedsVersionLetter}{tedsVersionNumber}";

                    // The remaining bit count is rounded down to a multiple of 7: 100 bits left
                    // gives 98 bits, or 14 characters, and zero characters are dropped.
                    var truncated = TdlHelper.BuildString(userDataStream, userDataStream.Count - userDataStream.Index - (userDataStream.Count - userDataStream.Index) % 7, 7, true);

                    return new SysCheckUserData
                    {
                        userData = truncated,
                        selectorByteIndex = selectorByteIndex,
                        selectorBitIndex = selectorBitIndex,
                        model = modelAndVersion
                    };
                }

                // The indices still let PackTedsMemory place new text even when none was stored
                // before.
                return new SysCheckUserData
                {
                    userData = string.Empty,
                    selectorByteIndex = selectorByteIndex,
                    selectorBitIndex = selectorBitIndex,
                    model = string.Empty
                };
            }
        }

        /// <summary>
        /// Convenience overload that scans for the family code and returns only the text; a failed
        /// scan gives an empty string, while exceptions from the decoding overload pass through.
        /// </summary>
        public static string ReadUserData(this ITedsDataModule teds)
        {
            using (new TedsRunner(teds))
            {
                var scanData = teds.TedsScan();
                if (scanData.Status != TedsDataEventArgs.RunStatus.Success || scanData.Family == 0)
                    return string.Empty; // not ideal

                var result = teds.ReadUserData(scanData.Family);
                return result.userData;
            }
        }

        private static byte[] ReadMemoryPage2431(this ITedsDataModule teds, byte pageNum, byte pageSize, bool includeCheckSum)
        {
            using (new TedsRunner(teds))
            {
                // The address is page × size truncated to a byte: page 3 of 32-byte pages starts
                // at 96.
                byte address = (byte)(pageNum * pageSize);
                // As in the other commands here, the count byte after 'S','W' equals the number of
                // bytes that follow it before the 'R' and its read length.
                var readPage = teds.TedsRun(new[] { (byte)'S', (byte)'W', (byte)3, ReadMemoryCommand, address, (byte)0, (byte)'R', pageSize });
                if (readPage.Status != TedsDataEventArgs.RunStatus.Success)
                    return null;

                if (includeCheckSum)
                    return readPage.Data;

                // Without the checksum the first byte is dropped, so a 32-byte page gives 31 data
                // bytes.
                var pageData = new byte[pageSize - 1];
                Array.Copy(readPage.Data, 1, pageData, 0, pageData.Length);
                return pageData;
            }
        }

        public static bool WriteStdTeds(this ITedsDataModule teds, byte[] tedsData)
        {
            using (new TedsRunner(teds))
            {
                byte startAddr = 0;

                var allTedsList = new List<byte>();
                // Exactly 124 bytes is taken as four pages of 31 data bytes, each copied after a
                // zero placeholder to form four 32-byte pages; any other length is used as it is
                // and must already leave a byte at each 32-byte boundary.
                if (tedsData.Length == 124)
                {
                    for (int i = 0; i < 4; i++) //add a chksum byte to the front of each page
                    {
                        var page = new byte[32];
                        Array.Copy(tedsData, i*31, page, 1, 31);
                        allTedsList.AddRange(page);
                    }
                }
                else
                {
                    allTedsList.AddRange(tedsData);
                }
                var allTeds = allTedsList.ToArray();

                // calc checksum bytes
                for (int i = 0; i < allTedsList.Count; i += 32)
                {
                    allTeds[i] = ComputeCheckSum(allTeds, i + 1, 31);
                }

                //write in 8 byte chunks
                for (int i = 0; i < allTeds.Length; i += 8)
                {
                    var dataBlock = new byte[8];
                    for (int j = 0; j < dataBlock.Length; j++)
                        dataBlock[j] = allTeds[j + i];

                    if (!teds.WriteTedsDataBlock(startAddr, dataBlock))
                        return false;

                    startAddr += 8;
                }
                return true;
            }
        }

        /// <summary>
        /// Returns the two's complement of the byte sum, so the covered bytes plus the checksum add
        /// to zero modulo 256: 0x10 and 0x20 sum to 0x30, giving 0xD0. The range is clipped at the
        /// array end.
        /// </summary>
        private static byte ComputeCheckSum(byte[] bytes, int index, int numBytes)
        {
            int chk = 0;
            for (int i = index; i < Math.Min(bytes.Length, index + numBytes); i++)
                chk += bytes[i];

            return (byte)-chk;
        }

        private static bool WriteTedsDataBlock(this ITedsDataModule teds, byte addr, byte[] dataBlock)
        {
            using (new TedsRunner(teds))
            {
                if (!WriteScratchPad(teds, addr, dataBlock))
                    return false;

                // The block is copied into memory only after all eight bytes read back from the
                // scratchpad match, so a garbled transfer never reaches memory.
                Thread.Sleep(50);

                var scratch = ReadScratchPad(teds);
                if (scratch == null)
                    return false;

                for (int i = 0; i < dataBlock.Length; i++)
                    if (dataBlock[i] != scratch[3 + i])
                        return false;

                if (!CopyScratchPad(teds, addr))
                    return false;

                return true;
            }
        }

        private static bool CopyScratchPad(ITedsDataModule teds, byte addr)
        {
            using (new TedsRunner(teds))
            {
                var copyScratchCommand = new byte[] { (byte)'S', (byte)'W', 4, CopyScratchPadCommand, addr, 0, 7 };
                var result = teds.TedsRun(copyScratchCommand);
                if (result.Status != TedsDataEventArgs.RunStatus.Success)
                    return false;

                Thread.Sleep(50);
                var replyBytes = teds.SendReadBytesCommand(1);
                // Success needs exactly one reply byte equal to the value of
                // ReadScratchPadCommand.
                return replyBytes != null && replyBytes.Length == 1 && replyBytes[0] == ReadScratchPadCommand;
            }
        }

        private static byte[] ReadScratchPad(ITedsDataModule teds)
        {
            using (new TedsRunner(teds))
            {
                var readScratchCommand = new byte[] { (byte)'S', (byte)'W', 1, ReadScratchPadCommand };
                var result = teds.TedsRun(readScratchCommand);
                if (result.Status != TedsDataEventArgs.RunStatus.Success)
                    return null;

                // Thirteen bytes are requested, and WriteTedsDataBlock compares the eight at
                // indices 3 to 10.
                return teds.SendReadBytesCommand(13);
            }
        }

        private static bool WriteScratchPad(ITedsDataModule teds, byte addr, byte[] dataBlock)
        {
            var writeScratchCommand = new byte[14];
            writeScratchCommand[0] = (byte) 'S';
            writeScratchCommand[1] = (byte) 'W';
            // The count byte is 14 − 3 = 11: the command, two address bytes and eight data bytes.
            writeScratchCommand[2] = (byte) (writeScratchCommand.Length - 3);
            writeScratchCommand[3] = WriteScratchPadCommand;
            writeScratchCommand[4] = addr;
            writeScratchCommand[5] = 0x00;
            // Exactly eight bytes are copied, so dataBlock must hold at least eight.
            Array.Copy(dataBlock, 0, writeScratchCommand, 6, 8);

            var result = teds.TedsRun(writeScratchCommand);
            if (result.Status != TedsDataEventArgs.RunStatus.Success)
                return false;

            // responds with 2 bytes
            return teds.SendReadBytesCommand(2) != null;
        }

        private static byte[] SendReadBytesCommand(this ITedsDataModule teds, byte numBytes)
        {
            using (new TedsRunner(teds))
            {
                // A read is the 'R' byte followed by the count; a failed status gives null.
                var readBytesCmd = new[] { (byte)'R', numBytes};
                var result = teds.TedsRun(readBytesCmd);
                if (result.Status != TedsDataEventArgs.RunStatus.Success)
                    return null;
                return result.Data;
            }
        }

        public static bool WriteUserData(this ITedsDataModule teds, int familyCode, SysCheckUserData oldUserData, string newUserData)
        {
            // Only family code 45 is handled; any other family returns false without touching the
            // device.
            if (familyCode != 45)
                return false; // not supported

            using (new TedsRunner(teds))
            {
                var familyCodeFile = FamilyCodeFile.LoadFamilyCodeForDevice(familyCode, null);
                if (!familyCodeFile.Device.Equals(Ds2431, StringComparison.InvariantCultureIgnoreCase))
                    return false;

                var pageSize = familyCodeFile.PageSize;
                // Two copies of the whole memory, checksum bytes included: one is repacked, and
                // the other keeps the old contents for comparison.
                var tempTedsMem = new byte[pageSize * familyCodeFile.Pages]; // get all TEDS bytes from device
                var allTedsBytes = new byte[pageSize * familyCodeFile.Pages]; //old user data

                for (int page = 0; page < familyCodeFile.Pages; page++)
                {
                    var memPage = teds.ReadMemoryPage2431((byte)page, (byte)pageSize, true);
                    if (memPage == null)
                        return false;
                    Array.Copy(memPage, 0, tempTedsMem, page * pageSize, pageSize);
                    Array.Copy(memPage, 0, allTedsBytes, page * pageSize, pageSize);
                }

                PackTedsMemory(familyCode, oldUserData, newUserData, tempTedsMem);

                // write the modified user data.. this is probably pushing the write endurance of the device.
                // maybe more efficient use of the 24 bytes would be possible with unpacked char data.
                byte startAddr = 0;
                for (int i = 0; i < tempTedsMem.Length; i += 8)
                {
                    var dataBlock = new byte[8];
                    for (int j = 0; j < dataBlock.Length; j++)
                        dataBlock[j] = tempTedsMem[j + i];

                    // Only blocks that differ from the old contents are written, so an unchanged
                    // block costs no write; startAddr also serves as the index into the old copy.
                    if (!AreArraysEqual(dataBlock, 0, allTedsBytes, startAddr, 8))
                    {
                        if (!teds.WriteTedsDataBlock(startAddr, dataBlock))
                            return false;
                    }

                    startAddr += 8;
                }
            }

            return true;
        }

        /// <summary>
        /// Packs newUserData into allTedsBytes in place from the selector position on, zeroes
        /// everything after it and refreshes every page checksum; it returns false only on a
        /// device-name mismatch and throws when the text does not fit.
        /// </summary>
        public static bool PackTedsMemory(int familyCode, SysCheckUserData oldUserData, string newUserData, byte[] allTedsBytes)
        {
            var familyCodeFile = FamilyCodeFile.LoadFamilyCodeForDevice(familyCode, null);
            if (!familyCodeFile.Device.Equals(Ds2431, StringComparison.InvariantCultureIgnoreCase))
                return false;

            var pageSize = familyCodeFile.PageSize;

            var bitStreamPacker = new BitStreamPacker();
            // The existing byte at the selector's position is fed in first with selectorBitIndex
            // as the bit count, so the packed bytes begin on that byte boundary; the 3-bit
            // selector 0x07 and 7 bits per character follow.
            bitStreamPacker.AddBits(
                allTedsBytes[oldUserData.selectorByteIndex],
                (byte)(oldUserData.selectorBitIndex % 8));
            bitStreamPacker.AddBits(0x07, 3);
            foreach (var c in newUserData)
            {
                bitStreamPacker.AddBits((byte)c, 7);
            }

            var packedNewUserData = bitStreamPacker.ToArray();
            // old user data will be overwritten from file down to the last byte in the newUserData
            int index = oldUserData.selectorByteIndex;
            // Page-start bytes hold checksums and are stepped over: with 32-byte pages, the byte
            // after index 31 goes to index 33.
            foreach (var userByte in packedNewUserData)
            {
                // don't overwrite the checksum bytes; these should already be in the correct places in tempTedsMem
                if (index % pageSize == 0)
                    index++;

                // Running past the end of memory throws, leaving the bytes already placed changed
                // in the array.
                if (index >= allTedsBytes.Length)
                    throw new Exception(TedsUtils.SysCheckUserDataExceedsMaxMemoryError);

                allTedsBytes[index++] = userByte;
            }

            // blank out any bytes that seem to have been written by the old data but should now be override by the packing for the new data.
            for (int i = index; i < allTedsBytes.Length; i++)
                allTedsBytes[i] = 0; // hopefully recalcing the checksums can't fail this.

            // calc checksum bytes
            for (int page = 0; page < familyCodeFile.Pages; page++)
            {
                // Each page's first byte gets the checksum of its remaining pageSize − 1 bytes,
                // including pages whose text did not change.
                allTedsBytes[pageSize * page] = ComputeCheckSum(allTedsBytes, page * pageSize + 1, pageSize - 1);
            }

            return true;
        }

        /// <summary>
        /// Scans for the family code, reads the current user data to find the selector position,
        /// then rewrites it with the new text; a failed scan or a zero family code gives false.
        /// </summary>
        public static bool WriteUserData(this ITedsDataModule teds, string userData)
        {
            using (new TedsRunner(teds))
            {
                var scanData = teds.TedsScan();
                if (scanData.Status != TedsDataEventArgs.RunStatus.Success || scanData.Family == 0)
                    return false;

                var oldUserData = teds.ReadUserData(scanData.Family);
                return teds.WriteUserData(scanData.Family, oldUserData, userData);
            }
        }

        /// <summary>
        /// Returns false when either range runs past its array, as well as on any differing byte.
        /// </summary>
        private static bool AreArraysEqual(byte[] ar1, int index1, byte[] ar2, int index2, int count)
        {
            if (index1 + count > ar1.Length || index2 + count > ar2.Length)
                return false;

            for (int i = 0; i < count; ++i)
                if (ar1[index1 + i] != ar2[index2 + i])
                    return false;

            return true;
        }
    }
}
