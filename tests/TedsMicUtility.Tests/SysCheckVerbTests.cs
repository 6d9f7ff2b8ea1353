/*
 * Runs the utility's SysCheck verbs as a separate process and checks what they print and, through
 * StandIn.State, what the microphone's firmware was told to do. Input 1 carries SysCheck user data
 * and input 3 does not, so verbs that need a SysCheck microphone fail on input 3 with the same
 * message.
 */
using System;
using Xunit;

namespace TedsMicUtility.Tests
{
	public class SysCheckVerbTests
	{
		[Fact]
		public void ReadEnvPrintsTheMicrophonesReadings()
		{
			using (new StandIn())
			{
				// Temperature prints with two decimals, pressure and humidity as whole numbers.
				Assert.Equal("Temp: 23.40, Pressure: 1013, Humidity: 45\n", StandIn.Run("readenv", "-i", "1"));
				Assert.Equal("Error: Can not find SysCheck mic on available audio devices\n", StandIn.Run("readenv", "-i", "3"));
			}
		}

		[Fact]
		public void SineGeneratorTurnsOnAndOff()
		{
			using (var device = new StandIn())
			{
				// With -f the generator runs at that frequency; without -f it is turned off.
				StandIn.Run("sinegen", "-i", "1", "-f", "500");
				Assert.StartsWith("generator 500 Hz", device.State);
				StandIn.Run("sinegen", "-i", "1");
				Assert.StartsWith("generator off", device.State);
			}
		}

		[Fact]
		public void LedLightsForTheGivenColours()
		{
			using (var device = new StandIn())
			{
				// -r and -g set the red and green values, recorded in the state as "r5 g2".
				StandIn.Run("led", "-i", "1", "-r", "5", "-g", "2");
				Assert.Contains("led r5 g2\n", device.State);
			}
		}

		[Fact]
		public void ReferenceValuesAreSetAndReadBack()
		{
			using (new StandIn())
			{
				// With no value a reference verb prints what is stored; with one it writes it. RL
				// prints two decimals and the others one, so 1000 reads back as 1000.0.
				Assert.Equal("94.00\n", StandIn.Run("RL", "-i", "1"));
				StandIn.Run("RL", "-i", "1", "91.5");
				StandIn.Run("RT", "-i", "1", "21.7");
				StandIn.Run("RP", "-i", "1", "1000");
				StandIn.Run("RF", "-i", "1", "500");
				Assert.Equal("91.50\n", StandIn.Run("RL", "-i", "1"));
				Assert.Equal("21.7\n", StandIn.Run("RT", "-i", "1"));
				Assert.Equal("1000.0\n", StandIn.Run("RP", "-i", "1"));
				Assert.Equal("500.0\n", StandIn.Run("RF", "-i", "1"));
				Assert.Equal("1000.0\n", StandIn.Run("userval", "-i", "1", "-n", "RP"));

				// Writing under a locale whose decimal separator is a comma must still store 92.5,
				// read back as 92.50.
				Environment.SetEnvironmentVariable("LC_ALL", "de_DE.UTF-8");
				StandIn.Run("RL", "-i", "1", "92.5");
				Environment.SetEnvironmentVariable("LC_ALL", null);
				Assert.Equal("92.50\n", StandIn.Run("RL", "-i", "1"));
			}
		}

		[Fact]
		public void UserDataIsReadWrittenAndCleared()
		{
			using (new StandIn())
			{
				Assert.Equal("{: Pid 0001F9 RF 250 RL 94.00 RT 23.1 RP 1013 Vf 1.00 Tc 1.8e-3 Tc2 -5.1e-7 }\n", StandIn.Run("userdata", "-i", "1"));
				// -d writes the text and prints it back; adding -o writes without printing.
				Assert.Equal("note {: Pid 0001F9 RL 90.00 }\n", StandIn.Run("userdata", "-i", "1", "-d", "note {: Pid 0001F9 RL 90.00 }"));
				Assert.Equal(string.Empty, StandIn.Run("userdata", "-i", "1", "-d", "only written", "-o"));
				Assert.Equal("only written\n", StandIn.Run("userdata", "-i", "1"));
				// -c clears the data, which then reads as an empty line.
				StandIn.Run("userdata", "-i", "1", "-c");
				Assert.Equal("\n", StandIn.Run("userdata", "-i", "1"));
				// -o without -d prints the usage hint instead of writing.
				Assert.Equal("For write only mode use: -d \"<userdata>\" -o -i<input>\n", StandIn.Run("userdata", "-i", "1", "-o"));

				// Input 3 takes plain user data too, and writing it leaves its TEDS serial 654321
				// intact.
				Assert.Equal("first note\n", StandIn.Run("userdata", "-i", "3", "-d", "first note"));
				Assert.Contains("SN:654321", StandIn.Run("list", "-t"));
			}
		}

		[Fact]
		public void UserDataTooLongForTheMemoryIsRefused()
		{
			using (new StandIn())
			{
				// 121 characters exceed the memory for SysCheck user data; the refused write
				// leaves the old data in place.
				Assert.Equal("Error: User Data is larger than the maximum memory available for SysCheck.\n", StandIn.Run("userdata", "-i", "1", "-d", new string('x', 121)));
				Assert.Contains("Pid 0001F9", StandIn.Run("userdata", "-i", "1"));
			}
		}

		[Fact]
		public void ABlockWithoutPidIsNoSysCheckMicrophone()
		{
			using (new StandIn())
			{
				// Without a Pid the microphone is not recognised as SysCheck, so RL fails.
				StandIn.Run("userdata", "-i", "1", "-d", "{: RL 94.00 }", "-o");
				Assert.Equal("Error: Can not find SysCheck mic on available audio devices\n", StandIn.Run("RL", "-i", "1"));
			}
		}

		[Fact]
		public void FeaturesFollowThePidBits()
		{
			using (new StandIn())
			{
				// For PID 0001F9 the LED reports all three colours and every other feature is
				// supported.
				Assert.Equal(
					"Microphone PID: 0001F9\nLED: red, green, blue\nVerificationFactor: supported\nAutoRecover: supported\n" +
					"EnvironmentalSensor: supported\nTemperatureSensor: supported\nSineGenerator: supported\n",
					StandIn.Run("sysCheckFeatures", "-i", "1"));
			}
		}
	}
}
