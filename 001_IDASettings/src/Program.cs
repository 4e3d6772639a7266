/*
 * Entry point of the settings tool: opens the settings form.
 */
using System;
using System.Windows.Forms;

namespace IDA_Settings
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SettingsForm());
        }
    }
}
