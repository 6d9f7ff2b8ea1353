/*
 * Tests the SysCheck library directly in this process: SysCheck2 makes a reference and runs checks
 * against it, SysCheckOperations reads stored values, TedsAcquisition.WriteUserData rewrites the
 * microphone's user data and ParsedSysCheckUserData parses that text. Each call gets a fresh
 * module list bound to input 1 from StandIn.Input, and a FixedLevel measurer supplies the level,
 * so a result depends only on the stored data. StandIn.State then shows what the microphone's
 * firmware last did with its LED.
 */
using System.Linq;
using DalleVex.TEDS;
using DalleVex.TEDS.SysCheckParser;
using Xunit;

namespace TedsMicUtility.Tests
{
	public class SysCheckLibraryTests
	{
		/// <summary>
		/// The caller's measurer: reports the generator's frequency and a set level.
		/// </summary>
		private class FixedLevel : ISysCheckLevelMeasurer
		{
			/// <summary>
			/// The level every Run reports.
			/// </summary>
			private readonly double _level;

			public FixedLevel(double level)
			{
				_level = level;
			}

			/// <summary>
			/// Echoes the requested frequency as measured and always reports success, so any
			/// failure code comes from the library's own comparison.
			/// </summary>
			public SysCheck2.SysCheckResultCode Run(double genFreq, out double measuredFreq, out double measuredLevel)
			{
				measuredFreq = genFreq;
				measuredLevel = _level;
				return SysCheck2.SysCheckResultCode.Success;
			}
		}

		[Fact]
		public void ReferenceThenChecksWithinAndOutsideLimits()
		{
			using (var device = new StandIn())
			{
				// The 92.0 measured while making the reference is stored as RL; the Pid and
				// environment readings are taken from the microphone in the same step.
				var reference = SysCheck2.MakeSysCheckReference(StandIn.Input(1), new FixedLevel(92.0));
				Assert.Equal(SysCheck2.SysCheckResultCode.Success, reference.Code);
				Assert.Equal((0x1F9, 23.4, 1013.2, 45.0), (reference.Pid, reference.EnvT, reference.EnvP, reference.EnvH));
				Assert.Equal("92.00", SysCheckOperations.GetRefValue(StandIn.Input(1), "RL"));

				// 92.3 against the 92.00 reference deviates by 0.3 dB, inside the 0.5 dB
				// acceptance, so the LED lights green; 93.0 below deviates by 1.0 dB, fails and
				// lights red.
				var pass = SysCheck2.RunSysCheck(StandIn.Input(1), SysCheckAcceptanceLevel.Point5dB, new FixedLevel(92.3));
				Assert.Equal(SysCheck2.SysCheckResultCode.Success, pass.Code);
				Assert.Equal(0.3, pass.Deviation, 6);
				Assert.Contains("led g10", device.State);

				var fail = SysCheck2.RunSysCheck(StandIn.Input(1), SysCheckAcceptanceLevel.Point5dB, new FixedLevel(93.0));
				Assert.Equal(SysCheck2.SysCheckResultCode.FailedLimits, fail.Code);
				Assert.Contains("led r10", device.State);
			}
		}

		[Fact]
		public void ACheckWithoutAReferenceLevelIsMissingRef()
		{
			using (new StandIn())
			{
				// The block has a Pid but no RL, so a check has no level to compare against.
				TedsAcquisition.WriteUserData(StandIn.Input(1), "{: Pid 0001F9 RT 23.1 RP 1013 Vf 1.00 Tc 1.8e-3 Tc2 -5.1e-7 }");
				Assert.Equal(SysCheck2.SysCheckResultCode.MissingRef, SysCheck2.RunSysCheck(StandIn.Input(1), SysCheckAcceptanceLevel.OnedB, new FixedLevel(94.0)).Code);
			}
		}

		[Fact]
		public void ACheckAfterTheSineGeneratorKeepsTc2()
		{
			using (new StandIn())
			{
				Assert.Equal(SysCheck2.SysCheckResultCode.Success, SysCheck2.MakeSysCheckReference(StandIn.Input(1), new FixedLevel(94.0)).Code);
				// The sine generator run through the program between checks must not lose Tc2 from
				// the stored data, and a further check must still succeed.
				StandIn.Run("sinegen", "-i", "1", "-f", "500");
				Assert.Equal(SysCheck2.SysCheckResultCode.Success, SysCheck2.RunSysCheck(StandIn.Input(1), SysCheckAcceptanceLevel.Point5dB, new FixedLevel(94.1)).Code);
				Assert.Equal("-5.1e-7", SysCheckOperations.GetRefValue(StandIn.Input(1), "Tc2"));
				Assert.Equal(SysCheck2.SysCheckResultCode.Success, SysCheck2.RunSysCheck(StandIn.Input(1), SysCheckAcceptanceLevel.Point5dB, new FixedLevel(94.1)).Code);
			}
		}

		[Fact]
		public void AMissingReferenceReadsAsNaN()
		{
			using (new StandIn())
			{
				// Text before the block is allowed; the block has RL but no RT or RP, and those
				// read as NaN instead of failing.
				TedsAcquisition.WriteUserData(StandIn.Input(1), "7 {: Pid 0001F9 RL 94.00 Vf 1.00 Tc 1.8e-3 Tc2 -5.1e-7 }");
				var values = SysCheckOperations.ReadEnv(StandIn.Input(1));
				Assert.Equal((double.NaN, double.NaN, 94.0), (values.RefTemp, values.RefPressure, values.RefLevel));
			}
		}

		[Fact]
		public void ValuesListTheReferencesAndTheEnvironment()
		{
			using (new StandIn())
			{
				// ReadSysCheckValues lists the references first, then the three Env numbers as
				// temperature, pressure and humidity in that order.
				TedsAcquisition.WriteUserData(StandIn.Input(1), "{: Pid 0001F9 RF 250 RL 94.00 RT 23.1 RP 1013 Env 22.5 990.1 40.2 }");
				Assert.Equal(
					new[] { "Frequency (Ref) 250", "Level (Ref) 94.00", "Temperature (Ref) 23.1", "Pressure (Ref) 1013", "Temperature 22.5", "Pressure 990.1", "Humidity 40.2" },
					SysCheckOperations.ReadSysCheckValues(StandIn.Input(1), false).Select(v => v.ToString()));
			}
		}

		[Fact]
		public void ParserTellsRequestsFromAnswers()
		{
			// Lowercase keys are requests and capitalised ones answers: "env", "r", "x" fill
			// EnvCmd, RCmd and XCmd, while "Pid 0001F9", "R", "X" and "Env" fill the replies,
			// leaving PidCmd unparsed. Text around the block is ignored.
			Assert.True(ParsedSysCheckUserData.ParseSysCheckUserData("text {: Pid 0001F9 env r 5 x 6 R 7 X 8 RL 94.00 Env 22.5 990.1 40.2 } more", out var parsed));
			Assert.Equal(0x1F9, ((LiteralInt)parsed.PidReply.Args[0]).Value);
			Assert.False(parsed.PidCmd.Parsed);
			Assert.True(parsed.EnvCmd.Parsed);
			Assert.Equal(new[] { 22.5, 990.1, 40.2 }, parsed.EnvReply.Args.Cast<LiteralDouble>().Select(a => a.Value));
			Assert.Equal(94.0, ((LiteralDouble)parsed.RL.Args[0]).Value);
			Assert.Equal(new[] { 5, 6, 7, 8 }, new[] { parsed.RCmd, parsed.XCmd, parsed.RReply, parsed.XReply }.Select(k => ((LiteralInt)k.Args[0]).Value));

			// Text without a "{:" block fails to parse.
			Assert.False(ParsedSysCheckUserData.ParseSysCheckUserData("no block", out _));
		}
	}
}
