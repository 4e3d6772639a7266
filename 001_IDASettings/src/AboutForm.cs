/*
 * The about box: product name, version and OK.
 */
using System.Windows.Forms;

namespace IDA_Settings
{
    /// <summary>
    /// A fixed-size dialog that shows the product name and version reported by the running
    /// application, with an OK button that closes it.
    /// </summary>
    public class AboutForm : Form
    {
        public AboutForm()
        {
            Text = "About " + Application.ProductName;
            ClientSize = new System.Drawing.Size(300, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            // A button with a DialogResult closes a form shown with ShowDialog and hands OK back
            // to the caller.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(210, 72) };
            Controls.Add(new Label { Text = Application.ProductName + "\r\nVersion " + Application.ProductVersion, Location = new System.Drawing.Point(12, 12), Size = new System.Drawing.Size(276, 50) });
            Controls.Add(ok);
            // Pressing Enter clicks OK.
            AcceptButton = ok;
        }
    }
}
