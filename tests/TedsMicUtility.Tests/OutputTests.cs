/*
 * Checks output other than the console: the CSV file written by the teds verb's -o option, and the
 * MainForm window built over a Modules list while StandIn's folder is in place. The window test
 * finds the form's single TreeView and ListView and drives them by setting the selected node, then
 * checks the list holds the chosen input's fields.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MicPowerModuleApp;
using Xunit;

namespace TedsMicUtility.Tests
{
	public class OutputTests
	{
		[Fact]
		public void TedsSavesTheFieldsAsCsv()
		{
			using (var device = new StandIn())
			{
				var file = Path.Combine(device.Folder, "t.csv");
				// With -o the fields are still printed, so their count can be compared with the
				// file's rows.
				var shown = StandIn.Run("teds", "-i", "1", "-o", file).TrimEnd('\n').Split('\n');
				var rows = File.ReadAllLines(file);
				Assert.Equal("Name,Value", rows[0]);
				// One header row plus one row per printed field.
				Assert.Equal(shown.Length + 1, rows.Length);
				// The serial-number name, which ends in a space, is quoted, while the template-ID
				// name, with only inner spaces, is written bare.
				Assert.Equal("\"{8-21} Serial No. \",123456", rows[6]);
				Assert.Equal("{1-2} Template ID (LSB first),27", rows[7]);
			}
		}

		[Fact]
		public void WindowShowsModulesInputsAndTheChosenInputsFields()
		{
			using (new StandIn())
			using (var form = new MainForm(new Modules()))
			{
				// Show creates the controls so the tree and list can be read.
				form.Show();
				var tree = form.Controls.OfType<TreeView>().Single();
				var fields = form.Controls.OfType<ListView>().Single();
				Assert.Equal(new[] { "Mic Power Supply, 4 x BNC, SN:MPS4B01234", "Mic Power Supply, 1 x LEMO, SN:MPS1L05678" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
				// Input nodes are named by their input number under each module node.
				Assert.Equal(new[] { "Input 1", "Input 2", "Input 3", "Input 4" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));

				// Selecting an input node fills the list with that input's fields, each item
				// holding the name and then the value.
				tree.SelectedNode = tree.Nodes[0].Nodes[0];
				Assert.Equal(12, fields.Items.Count);
				Assert.Equal(new[] { "{8-21} Serial No. ", "123456" }, fields.Items[5].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));

				tree.SelectedNode = tree.Nodes[0].Nodes[1];
				// An input without TEDS leaves one "No Teds" item.
				Assert.Equal("No Teds", fields.Items.Cast<ListViewItem>().Single().Text);
			}
		}
	}
}
