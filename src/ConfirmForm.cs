/*
 * Shows a fixed-size modal dialog that lists the chosen scan results, totals their eligible bytes
 * and asks the user to confirm the cleanup. The confirm button stays disabled until the
 * acknowledgement box is ticked. Confirming closes the form with DialogResult.OK. The back button
 * is the cancel button and returns DialogResult.Cancel.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OblaZa
{
    public sealed class ConfirmForm : Form
    {
        /// <summary>
        /// The selected list must not be null. An empty list still opens and shows a count of 0
        /// with a summed size of 0.
        /// </summary>
        public ConfirmForm(List<ScanResult> selected)
        {
            Text = "确认清理所选缓存";
            Font = Theme.Font(9);
            BackColor = Color.White; ForeColor = Theme.Ink; AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            // The layout is designed at 96 DPI, so this 620×460 client area is rescaled on
            // higher-DPI screens.
            ClientSize = new Size(620, 460); FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; MaximizeBox = MinimizeBox = false;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(24) };
            // The five rows are the title (62), the summary (36), the list taking all remaining
            // height, the checkbox (50) and the buttons (44).
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            Controls.Add(root);
            var title = new Label { Dock = DockStyle.Fill, Text = "将清理 " + selected.Count + " 项缓存", Font = Theme.Font(18, FontStyle.Bold) };
            var summary = new Label { Dock = DockStyle.Fill, Text = "清理上限 " + Engine.Size(selected.Sum(s => s.EligibleBytes)) + "；实际释放可能更少。", ForeColor = Theme.Muted };
            // Each result becomes "name · size" with its impact text on the next line, and a blank
            // line separates results.
            var list = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Background, ScrollBars = ScrollBars.Vertical, Text = string.Join("\r\n\r\n", selected.Select(s => s.Rule.Name + "  ·  " + Engine.Size(s.EligibleBytes) + "\r\n" + s.Rule.Impact)), Font = Theme.Font(9) };
            var acknowledgement = new CheckBox { Dock = DockStyle.Fill, Text = "我已关闭相关任务，并了解清理无法撤销，缓存需重新生成。", AutoSize = false };
            // With right-to-left flow, confirm is added first and lands at the far right, with
            // back placed to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            // The button starts disabled. Only the CheckedChanged handler below enables it, and
            // unticking the box disables it again.
            var confirm = Theme.Button("确认清理", true); confirm.Enabled = false;
            var back = Theme.Button("返回检查");
            // On a modal form, a button with a DialogResult closes the dialog when clicked, so
            // back needs no Click handler.
            back.DialogResult = DialogResult.Cancel;
            confirm.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            acknowledgement.CheckedChanged += delegate { confirm.Enabled = acknowledgement.Checked; };
            buttons.Controls.Add(confirm); buttons.Controls.Add(back);
            root.Controls.Add(title, 0, 0); root.Controls.Add(summary, 0, 1); root.Controls.Add(list, 0, 2); root.Controls.Add(acknowledgement, 0, 3); root.Controls.Add(buttons, 0, 4);
            CancelButton = back;
            // Once visible, the text caret collapses to the start of the list and focus starts on
            // back rather than confirm.
            Shown += delegate { list.SelectionStart = 0; list.SelectionLength = 0; ActiveControl = back; };
        }
    }
}
