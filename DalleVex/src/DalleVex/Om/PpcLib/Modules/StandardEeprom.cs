using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DalleVex.Om.PpcLib.Modules
{
	/// <summary>
	/// Mirrors the module's 512-byte configuration memory in Data and moves it over Volks in 32
	/// pages of 16 bytes, with a 4-byte CRC kept at offsets 507 to 510.
	/// </summary>
	internal class StandardEeprom
	{
		private readonly IVolks volks;
		private const int eepromSize = 512;
		private const int eepromPageSize = 16;
		private AutoResetEvent _eePromEvent;

		private enum VbCommandId : byte
		{
			WriteEeprom = 0x17,
			ReadEeprom = 0x98,
			ReadEepromReply = 0x19
		}

		private const int MODULE_EEPROM_FORMAT = 1;
		private const int SKIPPED_DATA_LENGTH = 6;
		private const int CHECKSUM_START = 507;
		private UInt32 expectedCrc;
		private UInt32 actualCrc;
		private readonly List<byte[]> listOfWorkItems = new List<byte[]>();

		public StandardEeprom(IVolks volks, bool runningAsync = false)
		{
			this.volks = volks;

			// Data starts as all 0xFF, so a module that is absent or not yet read looks like blank
			// memory.
			Data = new byte[eepromSize];
			for (var ii = 0; ii < Data.Length; ++ii)
				Data[ii] = 0xff;

			// With no hardware the buffer stays all 0xFF and no command is sent.
			if ((volks == null) || (!volks.IsHardwarePresent))
				return;

			if (runningAsync)
				return;

			// 512 / 16 = 32 pages; the page index fits in the one command byte.
			for (var page = 0; page < (eepromSize / eepromPageSize); ++page)
			{
				volks.SendVbCmd((byte)VbCommandId.ReadEeprom, (byte)page);
				// Byte 0 of the reply is skipped and the next 16 bytes are copied, so each reply
				// must hold at least 17 bytes.
				Array.Copy(volks.ReceiveVbReply("Eeprom", (byte)VbCommandId.ReadEepromReply), 1, Data, page * eepromPageSize, eepromPageSize);
			}
		}

		public void ReadEepromAsync()
		{
			if ((volks == null) || (!volks.IsHardwarePresent))
				return;

			// Each page waits on this event until OnVolksReport queues a reply, so this call
			// blocks and must not run on the thread that delivers the reports.
			_eePromEvent = _eePromEvent ?? new AutoResetEvent(false);
			for (var page = 0; page < (eepromSize / eepromPageSize); ++page)
			{
				volks.SendVbCmd((byte)VbCommandId.ReadEeprom, (byte)page);
				_eePromEvent.WaitOne();
				// If the event is set but the queue is empty, the page keeps its previous
				// contents.
				if (listOfWorkItems.Count > 0)
				{
					var array = listOfWorkItems.ElementAt(0);
					listOfWorkItems.RemoveAt(0);
					Array.Copy(array, 1, Data, page * eepromPageSize, eepromPageSize);
				}
			}
		}

		/// <summary>
		/// Reports other than the read reply are ignored; replies are queued in arrival order and
		/// matched to pages in that order.
		/// </summary>
		public void OnVolksReport(int muxpos, int addr, byte controlbyte, byte[] payload)
		{
			if (controlbyte == (byte)VbCommandId.ReadEepromReply)
			{
				listOfWorkItems.Add(payload);
				_eePromEvent?.Set();
			}
		}

		#region Properties
		public byte[] Data { get; }

		#endregion

		/// <summary>
		/// Saves the provided EEPROM data to the device by encoding it and writing
		/// all 512 bytes (32 pages of 16 bytes). 506 bytes of the provided
		/// <see cref="Data"/> array, starting after the first byte, are treated as the source data.
		/// The 4-byte CRC is stored after this data.
		/// </summary>
		public void Save(bool runningAsync = false)
		{
			if (volks == null)
				return;

			// Perform the CRC calc on 506 bytes of the data, starting after the first byte
			var crc = Crc32.Calculate(0, Data, offset: 1, count: eepromSize - SKIPPED_DATA_LENGTH);

			// Put the CRC where it belongs
			Data[CHECKSUM_START] = (byte)(crc & 0xff);
			Data[CHECKSUM_START + 1] = (byte)((crc >> 8) & 0xff);
			Data[CHECKSUM_START + 2] = (byte)((crc >> 16) & 0xff);
			Data[CHECKSUM_START + 3] = (byte)((crc >> 24) & 0xff);

			// Now page it down
			var payload = new byte[eepromPageSize + 1];
			// Each write payload is the page number followed by its 16 bytes, 17 bytes in total.
			for (var ii = 0; ii < (eepromSize / eepromPageSize); ++ii)
			{
				payload[0] = (byte)ii;
				Array.Copy(Data, ii * eepromPageSize, payload, 1, eepromPageSize);
				this.volks.SendVbCmd((byte)VbCommandId.WriteEeprom, payload);
				// In synchronous mode every page waits for the 0xAC acknowledgement before the
				// next page is sent.
				if (!runningAsync)
					this.volks.ReceiveVbReply("WriteEeprom", 0xAC);
			}

			if (runningAsync)
				this.volks.Flush();
		}

		#region Static Methods

		/// <summary>
		/// Only sets the markers and the format byte; the CRC is written later by Save.
		/// </summary>
		public void PackEeprom(byte[] eedata)
		{
			// start marker
			eedata[0] = 0x55;

			// end marker
			eedata[eedata.Length - 1] = 0xAA;

			// format
			eedata[1] = MODULE_EEPROM_FORMAT;
		}

		public bool UnpackEeprom(byte[] eedata)
		{
			// For a 512-byte buffer the CRC covers offsets 1 to 506 and is read from offsets 507
			// to 510.
			if (eedata.Length < 510)
				return false;

			// extract crc
			expectedCrc = 0;
			expectedCrc |= eedata[CHECKSUM_START];
			expectedCrc |= (UInt32)eedata[CHECKSUM_START + 1] << 8;
			expectedCrc |= (UInt32)eedata[CHECKSUM_START + 2] << 16;
			expectedCrc |= (UInt32)eedata[CHECKSUM_START + 3] << 24;

			// calculated crc
			actualCrc = Crc32.Calculate(0, eedata, 1, eedata.Length - SKIPPED_DATA_LENGTH);

			// Indicate success
			return expectedCrc == actualCrc;
		}

		/// <summary>
		/// Returns true as soon as any byte before the last 6 differs from 0xFF; an empty array
		/// returns false.
		/// </summary>
		public bool IsConfigured(byte[] eedata)
		{
			var hasData = false;

			// Allow a pass through the before CRC (some block boundary!)
			for (var ii = 0; ((ii < (eedata.Length - SKIPPED_DATA_LENGTH)) && !hasData); ++ii)
			{
				if (eedata[ii] != byte.MaxValue)
					hasData = true;
			}

			return hasData;
		}

		/// <summary>
		/// Relies on expectedCrc and actualCrc left by the most recent UnpackEeprom call.
		/// </summary>
		public string CheckForErrorMessage(byte[] eedata)
		{
			// This is a "blank" eeprom assuming the extracted crc is blank, and all the data is blank
			if (expectedCrc == uint.MaxValue)
			{
				var allAreFFs = true;
				// Starts at 1, matching the CRC range, so byte 0 is not checked.
				for (var ii = 1; ii < eedata.Length - SKIPPED_DATA_LENGTH; ++ii)
					allAreFFs &= eedata[ii] == 0xff;

				if (!allAreFFs)
					return $"EEPROM CRC Error: Expected : 0x{expectedCrc.ToString("X")}, but not all data are FF's";
			}

			// This is a CRC check for non-ff eeprom data perhaps a bad EEprom
			if (expectedCrc != actualCrc)
				return $"EEPROM CRC Error: Expected : 0x{expectedCrc.ToString("X")}, actual 0x{actualCrc.ToString("X")}";

			// An empty string means there is no error.
			return string.Empty;
		}

		public static void SimulateBlankEeprom(byte[] eedata)
		{
			for (var ii = 0; ii < eedata.Length; ++ii)
				eedata[ii] = 255;
		}

		/// <summary>
		/// Each char is truncated to its low byte, so characters above 0xFF lose their high bits.
		/// </summary>
		public static void BlockCopy(char[] src, byte[] dst, int srcOffset, int count)
		{
			for (var ii = 0; ii < count; ++ii)
				dst[srcOffset + ii] = (byte)src[ii];
		}

		public static void BlockCopy(byte[] src, int srcOffset, char[] dst, int count)
		{
			for (var ii = 0; ii < count; ++ii)
				dst[ii] = (char)src[srcOffset + ii];
		}

		/// <summary>
		/// Decodes the bytes with the system default ANSI code page.
		/// </summary>
		public static unsafe string ConvertToString(byte[] dst, int offset, int count)
		{
			string retVal;
			fixed (byte* chars = dst)
				retVal = new string((sbyte*)chars, offset, count);
			return retVal;
		}

		/// <summary>
		/// Expects 8 ASCII digits in the form YYYYMMDD starting at offset, for example "20240315".
		/// </summary>
		public static unsafe DateTime AsciiDateToDateTime(byte[] asciiDate, int offset)
		{
			string year, month, day;
			var retVal = new DateTime();

			fixed (byte* ptr = asciiDate)
			{
				year = new string((sbyte*)ptr, offset, 4);
				offset += 4;
				month = new string((sbyte*)ptr, offset, 2);
				offset += 2;
				day = new string((sbyte*)ptr, offset, 2);
			}

			int[] vals = new int[3];
			if (!int.TryParse(year, out vals[0]))
				return retVal;
			if (!int.TryParse(month, out vals[1]))
				return retVal;
			if (!int.TryParse(day, out vals[2]))
				return retVal;

			// correct ranges
			if ((vals[0] < 1) || (vals[0] > 9999) || (vals[1] < 1) || (vals[1] > 12) || (vals[2] < 1) || (vals[2] > DateTime.DaysInMonth(vals[0], vals[1])))
				return retVal;

			// Now we can attempt to create the date from month day year
			return new DateTime(vals[0], vals[1], vals[2]);
		}

		#endregion
	}
}
