/*
 * Shows the log text in a single text box that fills the window; the text can only be set from
 * outside, not read back through the form.
 */
using System.Windows.Forms;

namespace FlashLoaderGui
{
    /// <summary>
    /// Shows the time-stamped log, read-only and scrollable.
    /// </summary>
    public class LogForm : Form
    {
        private TextBox txtLog;

        public LogForm()
        {
            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Both;
            // Without wrapping, long log lines stay on one line and the horizontal scroll bar
            // reaches them.
            txtLog.WordWrap = false;
            txtLog.Dock = DockStyle.Fill;
            txtLog.Name = "txtLog";
            Controls.Add(txtLog);
            ClientSize = new System.Drawing.Size(600, 400);
            Name = "LogForm";
            Text = "Log";
        }

        public string Log
        {
            // Each assignment replaces the whole text shown.
            set { txtLog.Text = value; }
        }
    }
}
