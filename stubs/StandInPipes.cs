// Stand-in for the Mic Power Supply modules and microphones: no hardware is here, so this
// IPipesLayer answers the modules' wire format from a device folder (see device/device.txt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalleVex.Om.PpcLib.Pipes;

namespace MicPowerModuleStandIn
{
	/// <summary>
	/// The tower of modules: each WriteData is one command [module address][control][payload...],
	/// each ReadData takes the oldest reply; a module that is not there does not answer.
	/// </summary>
	public class StandInPipes : IPipesLayer
	{
		private readonly Dictionary<int, StandInModule> _modules = new Dictionary<int, StandInModule>();
		private readonly Queue<byte[]> _replies = new Queue<byte[]>();

		/// <summary>
		/// Reads the folder named by MICPOWERMODULE_DEVICE, else device/ beside this assembly.
		/// </summary>
		public StandInPipes()
		{
			var folder = Environment.GetEnvironmentVariable("MICPOWERMODULE_DEVICE");
			if (string.IsNullOrEmpty(folder))
				folder = Path.Combine(Path.GetDirectoryName(typeof(StandInPipes).Assembly.Location), "device");

			foreach (var line in File.ReadAllLines(Path.Combine(folder, "device.txt")))
			{
				var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0 || words[0].StartsWith("#"))
					continue;

				var slot = int.Parse(words[1]);
				if (words[0] == "module")
					_modules[slot] = new StandInModule(words[2], words[3], words[4]);
				else if (words[0] == "mic")
					_modules[slot].PlugIn(int.Parse(words[2]) - 1, new Ds2431(folder, words[3], words.Skip(4).ToArray()));
			}
		}

		public Version DriverVersion => new Version(1, 0);

		public unsafe uint WriteData(byte* buf, uint count)
		{
			var command = new byte[count];
			for (var i = 0; i < count; i++)
				command[i] = buf[i];

			if (_modules.TryGetValue(command[0], out var module))
			{
				var reply = module.Answer(command[1], command.Skip(2).ToArray());
				if (reply != null)
					_replies.Enqueue(reply);
			}

			return count;
		}

		public unsafe uint ReadData(byte* buf, uint count)
		{
			if (_replies.Count == 0)
				return 0;

			var reply = _replies.Dequeue();
			var length = Math.Min(count, (uint)reply.Length);
			for (var i = 0; i < length; i++)
				buf[i] = reply[i];
			return length;
		}

		public void Dispose()
		{
		}
	}
}
