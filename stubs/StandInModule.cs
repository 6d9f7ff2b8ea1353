// Stand-in for the Mic Power Supply modules and microphones: one module, its EEPROM and inputs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalleVex.Om.PpcLib.Modules;
using System.IO.Hashing;

namespace MicPowerModuleStandIn
{
	/// <summary>
	/// Answers one module's commands: echo, version, signature, EEPROM pages and TEDS mode, scan
	/// and bus scripts on its inputs.
	/// </summary>
	internal class StandInModule
	{
		private const int PageSize = 16;
		private const byte Acknowledge = 0xAC;
		private const byte StatusOk = 0x80, StatusParseError = 0x81, StatusOverflow = 0x82;
		private const int MaxRead = 62;
		private readonly byte[] _eeprom = new byte[512];
		private readonly Ds2431[] _inputs;
		private readonly bool[] _digital;

		public StandInModule(string serialNumber, string model, string variant)
		{
			var kind = (PowerSupplyVariant)Enum.Parse(typeof(PowerSupplyVariant), variant);
			_inputs = new Ds2431[kind.InputCount()];
			_digital = new bool[_inputs.Length];

			_eeprom[0] = 0x55;
			Encoding.ASCII.GetBytes(serialNumber).CopyTo(_eeprom, 2);
			Encoding.ASCII.GetBytes(model).CopyTo(_eeprom, 12);
			_eeprom[28] = (byte)kind;
			Crc32.Hash(new ReadOnlySpan<byte>(_eeprom, 1, 506)).CopyTo(_eeprom, 507);
			_eeprom[511] = 0xAA;
		}

		public void PlugIn(int input, Ds2431 mic)
		{
			_inputs[input] = mic;
		}

		/// <summary>
		/// Returns the reply with its id first, or null for no reply.
		/// </summary>
		public byte[] Answer(byte control, byte[] payload)
		{
			switch (control)
			{
				case 0x01:
					return new byte[] { 0x01 }.Concat(payload).ToArray();
				case 0x02:
					return new byte[] { 0x02, 1, 0, 0, 0 };
				case 0x03:
					return new byte[] { 0x03 }.Concat(Encoding.ASCII.GetBytes("Mic Power Supply stand-in")).ToArray();
				case 0x98:
					return new byte[] { 0x19 }.Concat(_eeprom.Skip(payload[0] * PageSize).Take(PageSize)).ToArray();
				case 0x17:
					Array.Copy(payload, 1, _eeprom, payload[0] * PageSize, PageSize);
					return new[] { Acknowledge };
				case 0x40:
					_digital[payload[0]] = true;
					return new[] { Acknowledge };
				case 0x41:
					for (var input = 0; input < _inputs.Length; input++)
					{
						if (_digital[input])
							_inputs[input]?.BackToAnalog();
						_digital[input] = false;
					}

					return new[] { Acknowledge };
				case 0x42:
					return Mic(payload[0]) == null ? new byte[] { 0x81, 0, 0 } : new byte[] { 0x81, 1, Ds2431.FamilyCode };
				case 0x43:
					return new byte[] { 0x80 }.Concat(Run(Mic(payload[0]), payload.Skip(1).ToArray())).ToArray();
				default:
					return null;
			}
		}

		/// <summary>
		/// The microphone on the input, seen only in digital (TEDS) mode.
		/// </summary>
		private Ds2431 Mic(int input)
		{
			return _digital[input] ? _inputs[input] : null;
		}

		/// <summary>
		/// Runs a bus script: 'S' reset and select, 'W' n bytes, 'R' n bytes; returns the status
		/// and all bytes read. With nothing on the bus every bit reads as 1.
		/// </summary>
		private static IEnumerable<byte> Run(Ds2431 mic, byte[] script)
		{
			var read = new List<byte>();
			for (var i = 0; i < script.Length; i++)
			{
				if (script[i] == 'S')
				{
					mic?.Reset();
				}
				else if ((script[i] == 'W' || script[i] == 'R') && i + 1 < script.Length)
				{
					var count = script[++i];
					if (script[i - 1] == 'R')
					{
						read.AddRange(mic?.Read(count) ?? Enumerable.Repeat((byte)0xFF, count));
					}
					else if (i + count < script.Length)
					{
						mic?.Write(script.Skip(i + 1).Take(count).ToArray());
						i += count;
					}
					else
					{
						return new[] { StatusParseError };
					}
				}
				else
				{
					return new[] { StatusParseError };
				}
			}

			if (read.Count > MaxRead)
				return new[] { StatusOverflow };

			return new[] { StatusOk }.Concat(read);
		}
	}
}
