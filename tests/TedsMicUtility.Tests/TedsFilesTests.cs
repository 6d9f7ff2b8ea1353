/*
 * Tests the file-driven TEDS parts without the program: FamilyCodeFile scripts that drive page
 * reads, BitStreamPacker and BitStream bit handling, TdlFile templates that turn bits into named
 * fields, and ManId name lookup. A FamilyCodeFile is used by alternating NexCommand, which returns
 * the next command bytes to send, with LoadData, which hands it the device's reply; IsComplete
 * becomes true once the script has consumed its replies. Page bytes come from the device folder's
 * syscheck.TDS, one hex byte per line after an "&H" prefix.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DalleVex.TEDS;
using MicPowerModule;
using Xunit;

namespace TedsMicUtility.Tests
{
	public class TedsFilesTests
	{
		/// <summary>
		/// Page 0 of the stand-in's SysCheck microphone, as its .TDS file holds it.
		/// </summary>
		private static byte[] Page0()
		{
			// Only "&H" lines hold bytes; the first 32 make page 0, each parsed as hex after
			// dropping the prefix.
			var lines = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device", "syscheck.TDS"));
			return lines.Where(l => l.StartsWith("&H")).Take(32).Select(l => Convert.ToByte(l.Substring(2), 16)).ToArray();
		}

		[Fact]
		public void FamilyCodeFileReadsPageZeroAndSplitsBasicTedsFromTheData()
		{
			// Family code 0x2D loads a script for a device of 4 pages of 32 bytes; its first
			// command is the eight bytes shown, and nothing is complete before a reply is loaded.
			var fdl = FamilyCodeFile.LoadFamilyCodeForDevice(0x2D);
			Assert.Equal(("2431", 4, 32), (fdl.Device, fdl.Pages, fdl.PageSize));
			Assert.Equal(new byte[] { (byte)'S', (byte)'W', 3, 0xF0, 0, 0, (byte)'R', 32 }, fdl.NexCommand());
			Assert.False(fdl.IsComplete);

			var page = Page0();
			// One more NexCommand processes the loaded page: its first 8 bytes become the basic
			// TEDS and the rest the data.
			fdl.LoadData(page);
			fdl.NexCommand();
			Assert.True(fdl.IsComplete);
			Assert.Equal(page.Skip(8), fdl.GetBytes);
			Assert.Equal("123456", fdl.GetBasicTeds().LookupVariable(TedsUtils.TedsSerialNumber));
		}

		[Fact]
		public void APageWhoseChecksumFailsIsRejected()
		{
			var fdl = FamilyCodeFile.LoadFamilyCodeForDevice(0x2D);
			fdl.NexCommand();
			var page = Page0();
			// Flipping one bit of byte 5 makes the page's checksum fail, so NexCommand throws and
			// the script stays incomplete.
			page[5] ^= 0x01;
			fdl.LoadData(page);
			Assert.ThrowsAny<Exception>(() => fdl.NexCommand());
			Assert.False(fdl.IsComplete);
		}

		[Fact]
		public void OnlyTheCaseOfTheSwitchedByteRuns()
		{
			// The script reads 1 byte, then SWITCH 0 picks the case matching byte 0 of that reply.
			var script = "FAMILYCODE 0x2D\nDEVICE \"2431\"\nPAGES 4\nPAGESIZE 32\nSTARTCMD\nREAD 1\nENDCMD\nSWITCH 0\n" +
				"CASE 1\nSTARTCMD\nREAD 2\nENDCMD\nENDCASE\nCASE 2\nSTARTCMD\nREAD 3\nENDCMD\nENDCASE\nENDSWITCH\n" +
				"BASICTEDS\nADDTOBYTES\nENDFAMILYCODE\n";
			var fdl = new FamilyCodeFile(0x2D, new StreamReader(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(script))));
			fdl.NexCommand();
			// Reply byte 1 selects CASE 1, so the next command reads 2 bytes and CASE 2's READ 3
			// never runs.
			fdl.LoadData(new byte[] { 1 });
			Assert.Equal(new byte[] { (byte)'R', 2 }, fdl.NexCommand());
			fdl.LoadData(new byte[] { 2, 0 });
			fdl.NexCommand();
			Assert.True(fdl.IsComplete);
			// GetBytes holds the case's reply, not the byte used for switching.
			Assert.Equal(new byte[] { 2, 0 }, fdl.GetBytes);
		}

		[Fact]
		public void PackedBitsKeepOnlyTheirWidth()
		{
			var packer = new BitStreamPacker();
			// Each value keeps only its low bits, so 0xFE at width 1 adds 0; bits fill from the
			// least significant end: 1, 0, five zeros, three ones give 0x81 then 0x03.
			packer.AddBits(0x01, 1);
			packer.AddBits(0xFE, 1);
			packer.AddBits(0x00, 5);
			packer.AddBits(0xFF, 3);
			Assert.Equal(new byte[] { 0x81, 0x03 }, packer.ToArray());
		}

		[Fact]
		public async Task AnEnumerationOfOneValueIsRead()
		{
			var folder = Path.Combine(Path.GetTempPath(), "tdl-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "90.tdl"), "TEMPLATE 0,0,90,\"Test\"\nENUMERATE Units,\"V\"\n%Unit,\"Unit\",CAL,1,Units,\"%s\",\"\"\nENDTEMPLATE\n");
			// Loading runs on another task with a 5-second limit, so a load that hangs on a
			// one-value enumeration fails the test instead of stalling it.
			var load = Task.Run(() => TdlFile.LoadTdlForDevice(90, folder));
			Assert.Same(load, await Task.WhenAny(load, Task.Delay(5000)));
			Directory.Delete(folder, true);
			// Index 0 into the one-entry Units enumeration reads as "V"; [0, 1] is the first
			// field's value.
			Assert.Equal("V", (await load).ParseDataBlock(new BitStream(new byte[] { 0 }))[0, 1]);
		}

		[Fact]
		public void TemplateTurnsTheBitsIntoNamedFields()
		{
			// After the 8 basic-TEDS bytes and 10 more bits, the next 8 bits hold the template ID,
			// 27.
			var bits = new BitStream(Page0().Skip(8).ToArray());
			bits.GetBitField(8 + 2);
			Assert.Equal(27, bits.GetBitField(8));

			// Template 27's file parses the remaining bits into fields found by TedsUtils names.
			var fields = TdlFile.LoadTdlForDevice(27).ParseDataBlock(bits);
			Assert.Equal("03/02/2026", TedsUtils.FindValue(fields, TedsUtils.TedsCalDate));
			Assert.Equal("JDS", TedsUtils.FindValue(fields, TedsUtils.TedsCalInitials));
			Assert.Equal("365", TedsUtils.FindValue(fields, TedsUtils.TedsCalPeriod));
			Assert.Equal("250", TedsUtils.FindValue(fields, TedsUtils.TedsRefFreq));
			Assert.Equal(0.05, double.Parse(TedsUtils.FindValue(fields, TedsUtils.TedsSensitivity), CultureInfo.InvariantCulture), 4);
		}

		[Fact]
		public void ATemplateWithoutItsFileIsNotFound()
		{
			Assert.StartsWith("Could not find TDL File", Assert.ThrowsAny<Exception>(() => TdlFile.LoadTdlForDevice(99)).Message);
		}

		[Fact]
		public void TedsFieldsAndVariablesComeFromTheAcquiredMicrophone()
		{
			using (new StandIn())
			{
				// Acquire reads the microphone on input 1; TedsData builds the basic fields from
				// its basic data and GetTabularData gives the variable table.
				var result = TedsAcquisition.Acquire(StandIn.Input(1));
				var teds = new TedsData(result.BasicData);
				Assert.Equal(("DalleVex", "1251", "123456", "27"), (teds.ManufactureName, teds.ModelNumber, teds.SerialNumber, teds.TemplateId));
				Assert.StartsWith("0.04999", teds.Sensitivity);

				var table = result.GetTabularData();
				Assert.Equal("123456", TedsUtils.LookupTedsVariable(table, "Mic1SerialNumber", 1));
				Assert.Equal("JDS", TedsUtils.LookupTedsVariable(table, "Mic1CalibrationInitials", 1));
				// Looking up microphone 2 in the table gives an empty string.
				Assert.Equal(string.Empty, TedsUtils.LookupTedsVariable(table, "Mic1SerialNumber", 2));
			}
		}

		[Fact]
		public void ManufacturerNamesComeFromTheList()
		{
			Assert.Equal("DalleVex", ManId.LookupManName(0x2B));
			// A code not in the list reads as "Unknown".
			Assert.Equal("Unknown", ManId.LookupManName(0x12));
		}
	}
}
