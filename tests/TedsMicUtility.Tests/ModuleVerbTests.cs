/*
 * Tests run the utility's module verbs (list, teds, var, dumpteds, loadteds) as a separate process
 * through StandIn.Run and compare what it prints exactly. Each test wraps its calls in a StandIn,
 * which points the program at a fresh copy of the device folder and deletes that copy on disposal,
 * so memory written by loadteds in one test never reaches another. The last test drives
 * MicPowerSupplyModuleList in this process instead, opening a TEDS session before its runs and
 * closing it after.
 */
using System.IO;
using DalleVex.Om.PpcLib.Modules;
using DalleVex.TEDS;
using Xunit;

namespace TedsMicUtility.Tests
{
	public class ModuleVerbTests
	{
		[Fact]
		public void ListShowsEachModuleWithItsInputs()
		{
			using (new StandIn())
			{
				// Two modules are expected, one with inputs 1 to 4 and one with input 5, so input
				// numbers run on across modules instead of restarting per module.
				Assert.Equal("SN:MPS4B01234, MPS-4B Inputs:[1,2,3,4]\nSN:MPS1L05678, MPS-1L Inputs:[5]\n", StandIn.Run("list"));
			}
		}

		[Fact]
		public void ListWithTedsShowsWhatIsPluggedIntoEachInput()
		{
			using (new StandIn())
			{
				// With -t each module prints a header line, one line per input and a blank line
				// after it; inputs 2, 4 and 5 hold no TEDS and print "No Teds".
				Assert.Equal(
					"Mic Power Supply, 4 x BNC, SN:MPS4B01234\n1: DalleVex, Model:1251, SN:123456\n2: No Teds\n3: Meridian Acoustics, Model:1240, SN:654321\n4: No Teds\n\n" +
					"Mic Power Supply, 1 x LEMO, SN:MPS1L05678\n5: No Teds\n\n",
					StandIn.Run("list", "-t"));
			}
		}

		[Fact]
		public void TedsShowsTheFieldsRightAligned()
		{
			using (new StandIn())
			{
				// The trailing newline is dropped before splitting, so the line count equals the
				// number of fields, 12 for input 1.
				var lines = StandIn.Run("teds", "-i", "1").TrimEnd('\n').Split('\n');
				Assert.Equal(12, lines.Length);
				Assert.Equal("                                       {18-19} Manf. ID : 43", lines[0]);
				Assert.Equal("{12-14} Sensitivity Reference Frequency Calender Period : 365", lines[11]);
				// Every ": " must sit in the same column as the first line's, which proves names
				// are padded on the left to the longest; the line checked above is that longest
				// name and has no padding.
				Assert.All(lines, l => Assert.Equal(lines[0].IndexOf(": "), l.IndexOf(": ")));

				// Input 2 has no TEDS, so the verb prints an error instead of fields.
				Assert.StartsWith("Error: ", StandIn.Run("teds", "-i", "2"));
			}
		}

		[Fact]
		public void VarListsNamesAndFindsValuesByPrefix()
		{
			using (new StandIn())
			{
				// -l prints one variable name per line, keeping the name's trailing space.
				Assert.Contains("{8-21} Serial No. \n", StandIn.Run("var", "-i", "1", "-l"));
				// -v matches by name prefix, so "{8-" finds the serial number; a prefix that
				// matches nothing prints "not found".
				Assert.Equal("Name: {8-21} Serial No. , Value: 123456\n", StandIn.Run("var", "-i", "1", "-v", "{8-"));
				Assert.Equal("Variable: Mic not found\n", StandIn.Run("var", "-i", "1", "-v", "Mic"));
			}
		}

		[Fact]
		public void DumpedMemoryLoadsIntoAnotherMicrophone()
		{
			using (var device = new StandIn())
			{
				var file = Path.Combine(device.Folder, "a.TDS");
				// Dumping input 1 must reproduce the device's syscheck.TDS text exactly.
				StandIn.Run("dumpteds", "-i", "1", "-f", file);
				Assert.Equal(File.ReadAllText(Path.Combine(device.Folder, "syscheck.TDS")), File.ReadAllText(file));

				// Loading that file overwrites input 3's memory, so input 3 then reports input 1's
				// serial 123456.
				StandIn.Run("loadteds", "-i", "3", "-f", file);
				Assert.Contains("{8-21} Serial No. : 123456", StandIn.Run("teds", "-i", "3"));

				// Dumping an input without TEDS prints nothing and creates no file.
				Assert.Equal(string.Empty, StandIn.Run("dumpteds", "-i", "2", "-f", Path.Combine(device.Folder, "none.TDS")));
				Assert.False(File.Exists(Path.Combine(device.Folder, "none.TDS")));
			}
		}

		[Fact]
		public void ATdsLineThatIsNotHexWritesNothing()
		{
			using (var device = new StandIn())
			{
				var file = Path.Combine(device.Folder, "bad.TDS");
				// One empty line, one valid hex line and one invalid one; the load must fail
				// before writing anything, so input 3 still holds its own serial 654321.
				File.WriteAllText(file, "\n&H00\n&HZZ\n");
				Assert.StartsWith("Error: ", StandIn.Run("loadteds", "-i", "3", "-f", file));
				Assert.Contains("{8-21} Serial No. : 654321", StandIn.Run("teds", "-i", "3"));
			}
		}

		[Fact]
		public void AnInputNoModuleHasIsAnError()
		{
			using (new StandIn())
			{
				// Input 6 lies past the last module's input 5.
				Assert.Equal("Error: No module has input 6\n", StandIn.Run("teds", "-i", "6"));
			}
		}

		[Fact]
		public void ARunStatusComesOverOnTheEnumScale()
		{
			using (new StandIn())
			{
				var list = new MicPowerSupplyModuleList(true);
				// StartTeds must open a session on the input before TedsRun is called; StopTeds
				// closes it.
				list.StartTeds(1);
				// The single reply byte decides the status: 'S' maps to Success and 'X' to
				// ParseError.
				Assert.Equal(TedsDataEventArgs.RunStatus.Success, list.TedsRun(1, new[] { (byte)'S' }).Status);
				Assert.Equal(TedsDataEventArgs.RunStatus.ParseError, list.TedsRun(1, new[] { (byte)'X' }).Status);
				list.StopTeds();
			}
		}
	}
}
