using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalleVex.Om.PpcLib.Pipes;
using DalleVex.TEDS;

namespace DalleVex.Om.PpcLib.Modules
{
	/// <summary>
	/// The modules of the tower in slot order, and the TEDS operations of their inputs by input
	/// number (1 for the first input of the first module).
	/// </summary>
	public class MicPowerSupplyModuleList : ITedsHwModule
	{
		/// <summary>
		/// Names an assembly holding another <see cref="IPipesLayer"/> to use instead of the driver.
		/// </summary>
		private const string PipesSetting = "MICPOWERMODULE_PIPES";

		private const int TowerSlots = 8;
		private const byte TedsStartCommand = 0x40;
		private const byte TedsStopCommand = 0x41;
		private const byte TedsScanCommand = 0x42;
		private const byte TedsRunCommand = 0x43;
		private const byte AcknowledgeReply = 0xAC;
		private const byte RunReply = 0x80;
		private const byte ScanReply = 0x81;

		private readonly List<MicPowerSupplyModule> _modules = new List<MicPowerSupplyModule>();

		/// <param name="discover">True finds the modules in the tower now; false leaves the list empty.</param>
		public MicPowerSupplyModuleList(bool discover)
		{
			if (!discover)
				return;

			var pipes = OpenPipes();
			var nextInput = 1;
			for (var slot = 0; slot < TowerSlots; slot++)
			{
				var volks = new Volks(pipes, slot);
				if (!volks.IsHardwarePresent)
					continue;

				var module = new MicPowerSupplyModule(volks, nextInput);
				_modules.Add(module);
				nextInput += module.ChList.Length;
			}
		}

		public IEnumerable<MicPowerSupplyModule> GetMicPowerSupplyModuleList()
		{
			return _modules;
		}

		/// <summary>
		/// Puts the microphone on this input into digital (TEDS) mode.
		/// </summary>
		public void StartTeds(int channel)
		{
			var (volks, input) = FindInput(channel);
			volks.SendVbCmd(TedsStartCommand, input);
			volks.ReceiveVbReply("StartTeds", AcknowledgeReply);
		}

		/// <summary>
		/// Returns every input of every module to analog mode.
		/// </summary>
		public void StopTeds()
		{
			foreach (var module in _modules)
			{
				module.Volks.SendVbCmd(TedsStopCommand);
				module.Volks.ReceiveVbReply("StopTeds", AcknowledgeReply);
			}
		}

		public TedsDataEventArgs TedsScan(int channel)
		{
			var (volks, input) = FindInput(channel);
			volks.SendVbCmd(TedsScanCommand, input);
			return new TedsDataEventArgs(TedsDataEventArgs.ReplyType.ScanReply, volks.ReceiveVbReply("TedsScan", ScanReply).Skip(1).ToArray());
		}

		public TedsDataEventArgs TedsRun(int channel, byte[] data)
		{
			var (volks, input) = FindInput(channel);
			volks.SendVbCmd(TedsRunCommand, new[] { input }.Concat(data).ToArray());
			return new TedsDataEventArgs(TedsDataEventArgs.ReplyType.RunReply, volks.ReceiveVbReply("TedsRun", RunReply).Skip(1).ToArray());
		}

		/// <summary>
		/// Returns the module holding the input and the input's 0-based number on it.
		/// </summary>
		private (IVolks Volks, byte Input) FindInput(int channel)
		{
			var module = _modules.FirstOrDefault(m => m.ChList.Any(ch => ch == channel));
			if (module == null)
				throw new Exception($"No module has input {channel}");

			return (module.Volks, (byte)(channel - module.ChList[0]));
		}

		private static IPipesLayer OpenPipes()
		{
			var path = Environment.GetEnvironmentVariable(PipesSetting);
			if (string.IsNullOrEmpty(path))
				return new PipesLayer();

			var type = Assembly.LoadFrom(path).GetTypes().First(t => typeof(IPipesLayer).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
			return (IPipesLayer)Activator.CreateInstance(type);
		}
	}
}
