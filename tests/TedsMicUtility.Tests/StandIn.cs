using System;
using System.Diagnostics;
using System.IO;
using DalleVex.Om.PpcLib.Modules;
using DalleVex.TEDS;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TedsMicUtility.Tests
{
	/// <summary>
	/// A copy of the stand-in's device folder for one test, and the program run on it as a user
	/// runs it, or the module list on it in this process.
	/// </summary>
	internal sealed class StandIn : IDisposable
	{
		private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

		public StandIn()
		{
			Folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			foreach (var file in Directory.GetFiles(Path.Combine(BaseDir, "device")))
				File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));

			Environment.SetEnvironmentVariable("MICPOWERMODULE_PIPES", Path.Combine(BaseDir, "MicPowerModuleStandIn.dll"));
			Environment.SetEnvironmentVariable("MICPOWERMODULE_DEVICE", Folder);
		}

		public string Folder { get; }

		/// <summary>
		/// What the SysCheck microphone's firmware last did with its generator and LED.
		/// </summary>
		public string State => File.ReadAllText(Path.Combine(Folder, "syscheck.state"));

		/// <summary>
		/// A new module list, as each verb makes, bound to one input.
		/// </summary>
		public static ITedsDataModule Input(int inputNumber)
		{
			return new TedsModuleAdapter(new MicPowerSupplyModuleList(true), inputNumber);
		}

		/// <summary>
		/// Runs TedsMicUtility.exe (under mono here) with the stand-in and returns what it printed.
		/// </summary>
		public static string Run(params string[] args)
		{
			var exe = Path.Combine(BaseDir, "TedsMicUtility.exe");
			var onMono = Type.GetType("Mono.Runtime") != null;
			var arguments = string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));
			var start = new ProcessStartInfo(onMono ? "mono" : exe, onMono ? $"\"{exe}\" {arguments}" : arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = Path.GetTempPath()
			};
			using (var process = Process.Start(start))
			{
				var error = process.StandardError.ReadToEndAsync();
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output + error.Result;
			}
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("MICPOWERMODULE_PIPES", null);
			Environment.SetEnvironmentVariable("MICPOWERMODULE_DEVICE", null);
			Directory.Delete(Folder, true);
		}
	}
}
