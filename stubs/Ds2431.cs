// Stand-in for the Mic Power Supply modules and microphones: a microphone's DS2431 TEDS memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MicPowerModuleStandIn
{
	/// <summary>
	/// A DS2431 (4 pages of 32 bytes) on one input: read memory, write, read and copy scratchpad.
	/// Its memory is a .TDS file in the device folder, saved back after every copy.
	/// </summary>
	internal class Ds2431
	{
		public const byte FamilyCode = 0x2D;
		private const byte ReadMemory = 0xF0, WriteScratchpad = 0x0F, ReadScratchpad = 0xAA, CopyScratchpad = 0x55;
		private readonly string _path;
		private readonly SysCheckFirmware _sysCheck;
		private readonly List<byte> _written = new List<byte>();
		private readonly Queue<byte> _toRead = new Queue<byte>();
		private readonly byte[] _scratchpad = new byte[8];
		private byte _ta1, _ta2, _es;

		public Ds2431(string folder, string file, string[] description)
		{
			_path = Path.Combine(folder, file);
			Memory = File.ReadAllLines(_path).Where(l => l.StartsWith("&H")).Select(l => Convert.ToByte(l.Substring(2), 16)).ToArray();
			if (description.FirstOrDefault() == "syscheck")
				_sysCheck = new SysCheckFirmware(this, Path.Combine(folder, Path.GetFileNameWithoutExtension(file) + ".state"), description.Skip(1));
		}

		public byte[] Memory { get; }

		/// <summary>
		/// The input went back to analog mode: a SysCheck microphone now acts on its user data.
		/// </summary>
		public void BackToAnalog()
		{
			_sysCheck?.Run();
		}

		public void Reset()
		{
			_written.Clear();
			_toRead.Clear();
		}

		/// <summary>
		/// Takes the bytes of the current function; once its command is complete, what it answers
		/// is waiting to be read.
		/// </summary>
		public void Write(byte[] bytes)
		{
			_written.AddRange(bytes);
			var w = _written;
			if (w[0] == ReadMemory && w.Count == 3)
			{
				Answer(Memory.Skip(w[1] | (w[2] << 8)));
			}
			else if (w[0] == WriteScratchpad && w.Count == 11)
			{
				(_ta1, _ta2, _es) = (w[1], w[2], 7);
				w.CopyTo(3, _scratchpad, 0, 8);
				Answer(Crc16(w));
			}
			else if (w[0] == ReadScratchpad && w.Count == 1)
			{
				var reply = new List<byte> { ReadScratchpad, _ta1, _ta2, _es };
				reply.AddRange(_scratchpad);
				Answer(reply.Skip(1).Concat(Crc16(reply)));
			}
			else if (w[0] == CopyScratchpad && w.Count == 4)
			{
				var authorized = w[1] == _ta1 && w[2] == _ta2 && w[3] == _es;
				if (authorized)
				{
					_scratchpad.CopyTo(Memory, _ta1 | (_ta2 << 8));
					_es |= 0x80;
					Save();
				}

				Answer(Enumerable.Repeat(authorized ? (byte)0xAA : (byte)0xFF, 8));
			}
		}

		public IEnumerable<byte> Read(int count)
		{
			for (var i = 0; i < count; i++)
				yield return _toRead.Count > 0 ? _toRead.Dequeue() : (byte)0xFF;
		}

		/// <summary>
		/// Writes the memory back in the layout dumpteds writes.
		/// </summary>
		public void Save()
		{
			File.WriteAllLines(_path, new[] { string.Empty, string.Empty, string.Empty }.Concat(Memory.Select(b => $"&H{b:X2}")));
		}

		private void Answer(IEnumerable<byte> bytes)
		{
			_toRead.Clear();
			foreach (var b in bytes)
				_toRead.Enqueue(b);
		}

		/// <summary>
		/// The 1-Wire CRC-16 (x^16 + x^15 + x^2 + 1, reflected), sent inverted, low byte first.
		/// </summary>
		private static byte[] Crc16(IEnumerable<byte> bytes)
		{
			var crc = 0;
			foreach (var b in bytes)
			{
				crc ^= b;
				for (var bit = 0; bit < 8; bit++)
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
			}

			return new[] { (byte)~crc, (byte)(~crc >> 8) };
		}
	}
}
