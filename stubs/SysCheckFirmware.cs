// Stand-in for the Mic Power Supply modules and microphones: a SysCheck microphone's firmware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MicPowerModuleStandIn
{
	/// <summary>
	/// Each time its input goes back to analog mode, the microphone reads the "{: ... }" block in
	/// its user data (7-bit characters after the selector bits 1,1,1, running on past the pages'
	/// checksum bytes), answers the requests pid, env, tc, tc2 and vf in place from its readings,
	/// and acts on f (sine generator) and r, g, b (LED), which its state file shows.
	/// </summary>
	internal class SysCheckFirmware
	{
		private const int StreamBitCount = 4 * 31 * 8;
		private readonly Ds2431 _mic;
		private readonly string _statePath;
		private readonly Dictionary<string, string> _readings;
		private readonly int _selector;

		public SysCheckFirmware(Ds2431 mic, string statePath, IEnumerable<string> readings)
		{
			_mic = mic;
			_statePath = statePath;
			_readings = readings.Select(r => r.Split('=')).ToDictionary(kv => kv[0], kv => kv[1]);
			// The description counts page 0's checksum byte; the stream leaves it out.
			_selector = int.Parse(_readings["selector"]) - 8;
		}

		public void Run()
		{
			if (!(GetBit(_selector) && GetBit(_selector + 1) && GetBit(_selector + 2)))
				return;

			var text = ReadText();
			var start = text.IndexOf("{:", StringComparison.Ordinal);
			var end = start < 0 ? -1 : text.IndexOf('}', start);
			if (end < 0)
				return;

			var block = text.Substring(start, end - start);
			var answered = Regex.Replace(block, "(?<= )(pid [ 0-9A-Fa-f]{6}|env|tc2|tc|vf)( +)", m =>
			{
				var answer = Answer(m.Groups[1].Value.Split(' ')[0]);
				return answer.PadRight(Math.Max(m.Length, answer.Length + 1));
			});

			var words = answered.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
			var f = words.IndexOf("f");
			var generator = f < 0 ? "off" : $"{(f + 1 < words.Count && int.TryParse(words[f + 1], out var hz) ? hz : 250)} Hz";
			var led = string.Join(" ", words.Where(w => Regex.IsMatch(w, "^[rgb][0-9]+$")));
			File.WriteAllText(_statePath, $"generator {generator}{Environment.NewLine}led {(led.Length > 0 ? led : "off")}{Environment.NewLine}");

			if (answered != block)
			{
				WriteText(text.Substring(0, start) + answered + text.Substring(end));
				_mic.Save();
			}
		}

		private string Answer(string request)
		{
			switch (request)
			{
				case "pid":
					return "Pid " + _readings["pid"];
				case "env":
					return $"Env {_readings["temperature"]} {_readings["pressure"]} {_readings["humidity"]}";
				case "tc2":
					return "Tc2 " + _readings["tc2"];
				case "tc":
					return "Tc " + _readings["tc"];
				default:
					return "Vf " + _readings["vf"];
			}
		}

		private string ReadText()
		{
			var text = new StringBuilder();
			for (var bit = _selector + 3; bit + 7 <= StreamBitCount; bit += 7)
			{
				var c = 0;
				for (var i = 0; i < 7; i++)
					c |= GetBit(bit + i) ? 1 << i : 0;
				if (c != 0)
					text.Append((char)c);
			}

			return text.ToString();
		}

		/// <summary>
		/// Writes the selector and the text, clears the bits after it and puts each page's checksum
		/// right again.
		/// </summary>
		private void WriteText(string text)
		{
			var bit = _selector + 3;
			foreach (var c in text.TakeWhile(c => bit + 7 <= StreamBitCount))
			{
				for (var i = 0; i < 7; i++)
					SetBit(bit++, ((c >> i) & 1) != 0);
			}

			while (bit < StreamBitCount)
				SetBit(bit++, false);

			var memory = _mic.Memory;
			for (var page = 0; page < memory.Length; page += 32)
				memory[page] = (byte)-memory.Skip(page + 1).Take(31).Sum(b => b);
		}

		private bool GetBit(int bit)
		{
			return ((_mic.Memory[MemoryIndex(bit / 8)] >> (bit % 8)) & 1) != 0;
		}

		private void SetBit(int bit, bool value)
		{
			var mask = (byte)(1 << (bit % 8));
			var index = MemoryIndex(bit / 8);
			_mic.Memory[index] = (byte)(value ? _mic.Memory[index] | mask : _mic.Memory[index] & ~mask);
		}

		/// <summary>
		/// The memory index of a stream byte: each page gives 31 bytes after its checksum byte.
		/// </summary>
		private static int MemoryIndex(int streamByte)
		{
			return 32 * (streamByte / 31) + 1 + streamByte % 31;
		}
	}
}
