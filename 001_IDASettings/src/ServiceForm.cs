/*
 * The modal progress window shown while the service starts, stops or restarts.
 */
using System.Windows.Forms;

namespace IDA_Settings
{
    /// <summary>
    /// With the control box off and a fixed border, the title bar has no buttons to close or resize
    /// the window.
    /// </summary>
    public class ServiceForm : Form
    {
        private readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100 };

        public ServiceForm()
        {
            ClientSize = new System.Drawing.Size(320, 40);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ControlBox = false;
            ShowInTaskbar = false;
            // The docked bar sits inside this padding: a 320 by 40 client area leaves a 300 by 20
            // bar.
            Padding = new Padding(10);
            Controls.Add(progressBar);
        }

        /// <summary>
        /// 0 to 100.
        /// </summary>
        public int Progress
        {
            get => progressBar.Value;
            // ProgressBar rejects values outside its 0 to 100 range, so 101 or -1 throws
            // ArgumentOutOfRangeException.
            set => progressBar.Value = value;
        }
    }
}
