/*
 * Runs the command line through StandIn.Run and checks the output. Also checks EEPROM and presence
 * handling against StandInPipes, which answers from a device folder.
 */
using System.IO;
using DalleVex.Om.PpcLib.Modules;
using Xunit;

namespace TedsMicUtility.Tests
{
	public class CommandLineTests
	{
		[Fact]
		public void HelpAndVersionListTheVerbs()
		{
			var help = StandIn.Run("--help");
			foreach (var verb in new[] { "list", "teds", "var", "readenv", "sinegen", "led", "RL", "RT", "RP", "RF", "sysCheckFeatures" })
				Assert.Contains(verb, help);
			Assert.DoesNotContain("dumpteds", help);

			Assert.Contains("-i, --InputNumber    Required. module input number", StandIn.Run("help", "readenv"));
			Assert.Contains("TedsMicUtility", StandIn.Run("version"));
		}

		[Fact]
		public void SineGeneratorFrequencyIsCheckedBeforeAnyDeviceCall()
		{
			// 300 is not an allowed frequency, so only this error is printed; the trimmed text is
			// compared exactly, so its wording must match the program's.
			Assert.Equal("Error: Freqency must be 0 (Off), 250, 500, or 1000 (Hertz)", StandIn.Run("sinegen", "-i", "1", "-f", "300").Trim());
		}
	}

	public class StandardEepromTests
	{
		[Fact]
		public void PackedAndSavedDataPassesTheCrcAndOneChangedByteFailsIt()
		{
			using (new StandIn())
			{
				var pipes = new MicPowerModuleStandIn.StandInPipes();
				var eeprom = new StandardEeprom(new Volks(pipes, 0));
				Assert.True(eeprom.UnpackEeprom(eeprom.Data));

				// Byte 40 lies past the identity fields at 2 to 28, so serial, model and variant
				// are unchanged.
				eeprom.Data[40] = 0x5A;
				eeprom.PackEeprom(eeprom.Data);
				eeprom.Save();

				var saved = new StandardEeprom(new Volks(pipes, 0));
				Assert.Equal(0x5A, saved.Data[40]);
				Assert.True(saved.UnpackEeprom(saved.Data));
				Assert.Equal(string.Empty, saved.CheckForErrorMessage(saved.Data));

				// Memory is changed without packing again, so the stored CRC no longer matches.
				saved.Data[200] ^= 0x01;
				Assert.False(saved.UnpackEeprom(saved.Data));
				Assert.StartsWith("EEPROM CRC Error: Expected : 0x", saved.CheckForErrorMessage(saved.Data));
			}
		}

		[Fact]
		public void AnEmptySlotIsNotPresentAndItsReplyIsMissing()
		{
			using (new StandIn())
			{
				var volks = new Volks(new MicPowerModuleStandIn.StandInPipes(), 5);
				// StandInPipes drops commands to a slot with no module, so neither the echo nor
				// the version gets a reply.
				Assert.False(volks.IsHardwarePresent);
				volks.SendVbCmd(0x02);
				Assert.Contains("Version", Assert.ThrowsAny<System.Exception>(() => volks.ReceiveVbReply("Version", 0x02)).Message);
			}
		}
	}
}
