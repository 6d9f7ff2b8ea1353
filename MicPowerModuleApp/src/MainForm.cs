namespace MicPowerModuleApp
{
    using System.Windows.Forms;
    using DalleVex.Om.PpcLib.Modules;

    /// <summary>
    /// Shows each module with its inputs and, for the chosen input, its TEDS fields.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// The modules shown.
        /// </summary>
        private readonly Modules modules;

        /// <summary>
        /// One node per module, with a child node per input whose Tag is the input number.
        /// </summary>
        private readonly TreeView inputTree = new TreeView { Dock = DockStyle.Left, Width = 280, HideSelection = false };

        /// <summary>
        /// The chosen input's TEDS fields, name and value.
        /// </summary>
        private readonly ListView fieldList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };

        /// <summary>
        /// Initializes a new instance of the <see cref="MainForm"/> class.
        /// </summary>
        /// <param name="modules">The modules to show.</param>
        public MainForm(Modules modules)
        {
            this.modules = modules;
            this.Text = "TedsMicUtility";
            this.Width = 960;
            this.Height = 420;
            this.fieldList.Columns.Add("Name", 440);
            this.fieldList.Columns.Add("Value", 220);
            this.Controls.Add(this.fieldList);
            this.Controls.Add(this.inputTree);

            foreach (var module in modules.List)
            {
                var moduleNode = this.inputTree.Nodes.Add($"{module.Variant.Description()}, SN:{module.SerialNumber}");
                foreach (var input in module.ChList)
                {
                    moduleNode.Nodes.Add($"Input {input}").Tag = (int)input;
                }
            }

            this.inputTree.ExpandAll();
            this.inputTree.AfterSelect += (sender, e) => this.ShowTeds(e.Node.Tag as int?);
        }

        /// <summary>
        /// Shows the TEDS fields of the microphone on an input, or "No Teds".
        /// </summary>
        /// <param name="inputNumber">The input, or null for a module node.</param>
        private void ShowTeds(int? inputNumber)
        {
            this.fieldList.Items.Clear();
            if (inputNumber == null)
            {
                return;
            }

            var keyValues = this.modules.ReadTeds(inputNumber.Value).KeyValues;
            if (keyValues == null)
            {
                this.fieldList.Items.Add(Properties.Resources.None);
                return;
            }

            foreach (var keyValue in keyValues)
            {
                this.fieldList.Items.Add(new ListViewItem(new[] { keyValue.Name, keyValue.Value }));
            }
        }
    }
}
