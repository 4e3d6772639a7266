/*
 * Tests the settings tool's SettingsForm: each test writes an IDA.exe.config into its own
 * temporary folder, made the current directory next to copies of IDA.exe, opens the form on one
 * shared UI thread, drives its private handlers by reflection and reads back what it saved.
 * WithForm queues a body to that thread and blocks until it finishes, rethrowing any failure on
 * the test thread. Field, Call and Click reach private members, and ReadConfig turns the saved add
 * elements into a dictionary. Loading and closing the form alone can rewrite the file, so
 * assertions read the config only after WithForm returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using IDA_Settings;
using Xunit;

namespace IDA.Tests.Settings
{
    /// <summary>
    /// Drives the settings form's own handlers on a UI thread (under Xvfb), in a folder that holds
    /// IDA.exe and its config, as the tool is used.
    /// </summary>
    public class SettingsFormTests : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ida-settings-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before the constructor changes it, and restored in Dispose.
        /// </summary>
        private readonly string previousFolder = Environment.CurrentDirectory;

        public SettingsFormTests()
        {
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith("IDA.exe") || f.EndsWith(".xml") || f.EndsWith("NLog.config")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // The current directory is process-wide; tests in this assembly do not run in
            // parallel.
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousFolder;
        }

        private string ConfigFile => Path.Combine(folder, "IDA.exe.config");

        private void WriteConfig(Dictionary<string, string> settings) => Service.Harness.WriteConfig(ConfigFile, settings);

        /// <summary>
        /// Collects every add element in the file; a repeated key makes ToDictionary throw.
        /// </summary>
        private Dictionary<string, string> ReadConfig() =>
            XDocument.Load(ConfigFile).Descendants("add").ToDictionary(x => (string)x.Attribute("key"), x => (string)x.Attribute("value"));

        /// <summary>
        /// Values are in the form the form writes them, such as the trailing semicolon of
        /// listeningIP, so a load and save gives back the same pairs. The default filter has three
        /// rules, "-" for Deny and "+" for Allow, with one comment each.
        /// </summary>
        private static Dictionary<string, string> Settings(string filteredIP = "-10.99.0.0/16;+10.1.2.3;-10.0.0.1-10.0.0.9", string comments = "Guests;Printer;Lab") => new Dictionary<string, string>
        {
            ["timeout"] = "36000", ["encryption"] = "00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF", ["allowedIP"] = "127.0.0.1;10.0.0.0/8",
            ["excludedUsers"] = "svc*@corp.example", ["listeningIP"] = "127.0.0.1:9999;", ["defaultAction"] = "Deny", ["queryGc"] = "True", ["TSVIP"] = "False",
            ["localMonitorEnabled"] = "True", ["remoteMonitors"] = "dc02;dc03", ["refreshTimeout"] = "60", ["filteredIP"] = filteredIP, ["filteredIPComments"] = comments,
        };

        /// <summary>
        /// Opens the form (its Load reads the config), runs the body, and closes.
        /// </summary>
        private static void WithForm(Action<SettingsForm> body)
        {
            // The body runs on the UI thread, so its exception is caught there and rethrown here;
            // catching it also keeps that thread's loop alive for later tests.
            Exception failure = null;
            var done = new ManualResetEventSlim();
            UiWork.Add(() =>
            {
                try
                {
                    using (var form = new SettingsForm())
                    {
                        form.Show();
                        Application.DoEvents();
                        body(form);
                        // The status timer is stopped and unSaved cleared before the using block
                        // disposes the form, so nothing the body changed is left pending when it
                        // closes.
                        Field<System.Windows.Forms.Timer>(form, "m_serviceStatus").Stop();
                        typeof(SettingsForm).GetField("unSaved", Private).SetValue(form, false);
                    }
                }
                catch (Exception e)
                {
                    failure = e;
                }
                done.Set();
            });
            // If the body never returns, the test fails after 60 seconds; the UI thread stays
            // blocked, so later tests would time out too.
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "the form did not finish (a message box may be open)");
            if (failure != null)
                throw new Exception("The form failed", failure);
        }

        /// <summary>
        /// Mono's Windows Forms keeps to the thread that made its first window, so every form of
        /// these tests is made on one UI thread.
        /// </summary>
        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        /// <summary>
        /// A background STA thread that runs queued actions one at a time, in order, for the life
        /// of the process; being background, it does not keep the process alive.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                // Code on this thread that reads SynchronizationContext.Current gets the Windows
                // Forms context, set before any form exists.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var action in work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// Instance fields only, since Private here lacks Static.
        /// </summary>
        private static T Field<T>(SettingsForm form, string name) => (T)typeof(SettingsForm).GetField(name, Private).GetValue(form);

        private static void Call(SettingsForm form, string name, params object[] args)
        {
            try
            {
                typeof(SettingsForm).GetMethod(name, Private).Invoke(form, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the handler's own exception instead of the reflection wrapper, so
                // failures show the real cause.
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Handlers are called with a null sender and EventArgs.Empty.
        /// </summary>
        private static void Click(SettingsForm form, string handler) => Call(form, handler, null, EventArgs.Empty);

        [Fact]
        public void LoadThenSave_KeepsEverySetting()
        {
            WriteConfig(Settings());
            WithForm(form => Call(form, "SaveFileConfig"));
            // Comparing pairs sorted by key ignores their order in the file but needs every key
            // and value to match.
            Assert.Equal(Settings().OrderBy(x => x.Key), ReadConfig().OrderBy(x => x.Key));

            // A file without a key gets a new random one, not a fixed one.
            var settings = Settings();
            settings.Remove("encryption");
            WriteConfig(settings);
            WithForm(form => Call(form, "SaveFileConfig"));
            // The key from the first save of the keyless file; saving the same keyless file again
            // must produce a different one.
            var key = ReadConfig()["encryption"];
            WriteConfig(settings);
            WithForm(form => Call(form, "SaveFileConfig"));
            Assert.Matches("^[0-9A-F]{64}$", key);
            Assert.NotEqual(key, ReadConfig()["encryption"]);
        }

        [Fact]
        public void FilterRules_KeepTheirCommentsThroughMovesRemovalsAndAdditions()
        {
            // Two comments for three rules.
            WriteConfig(Settings(comments: "Guests;Printer"));
            WithForm(form => { });
            // Opening and closing the form alone rewrote the file, padding the comments to one per
            // rule: "Guests;Printer" becomes "Guests;Printer;".
            Assert.Equal("Guests;Printer;", ReadConfig()["filteredIPComments"]);

            WithForm(form =>
            {
                var grid = Field<DataGridView>(form, "ipfilter_grid");
                grid.CurrentCell = grid.Rows[2].Cells[1];
                Click(form, "Filter_up_button_Click");
                grid.CurrentCell = grid.Rows[0].Cells[1];
                Click(form, "Remove_button_Click");
                Field<TextBox>(form, "txtIpfilter").Text = "192.168.5.0/24";
                Field<TextBox>(form, "txtComment").Text = "Office";
                Field<ComboBox>(form, "action_combobox").SelectedItem = "Deny";
                Click(form, "add_button_Click");
                Call(form, "SaveFileConfig");
            });
            Assert.Equal("-10.0.0.1-10.0.0.9;+10.1.2.3;-192.168.5.0/24", ReadConfig()["filteredIP"]);
            Assert.Equal(";Printer;Office", ReadConfig()["filteredIPComments"]);

            // The comments are put right only once every key is read, so later keys keep their values.
            var first = new Dictionary<string, string> { ["filteredIP"] = "-10.99.0.0/16;+10.1.2.3", ["filteredIPComments"] = "Guests" };
            foreach (var setting in Settings().Where(x => !first.ContainsKey(x.Key)))
                first.Add(setting.Key, setting.Value);
            WriteConfig(first);
            WithForm(form => { });
            // The missing comment is filled in as empty, and the keys after the filter settings
            // are still written with their values.
            Assert.Equal("Guests;", ReadConfig()["filteredIPComments"]);
            Assert.Equal("36000", ReadConfig()["timeout"]);
            Assert.Equal("svc*@corp.example", ReadConfig()["excludedUsers"]);
            Assert.Equal("dc02;dc03", ReadConfig()["remoteMonitors"]);
        }

        [Fact]
        public void Lists_AddAndRemoveEntries()
        {
            WriteConfig(Settings());
            WithForm(form =>
            {
                Field<TextBox>(form, "textBoxAllowed").Text = "192.168.1.7/24";
                Click(form, "ButtonAllowedAdd_Click");
                Field<TextBox>(form, "textBoxListeningIP").Text = "127.0.0.2";
                Field<TextBox>(form, "textBoxListeningPort").Text = "9998";
                Click(form, "ButtonListeningAdd_Click");
                Field<TextBox>(form, "textBoxListeningIP").Text = "::1";
                Field<TextBox>(form, "textBoxListeningPort").Text = "9997";
                Click(form, "ButtonListeningAdd_Click");
                Field<TextBox>(form, "textBoxExcludedUsers").Text = "backup@corp.example";
                Click(form, "ButtonExcludedUsersAdd_Click");
                var excluded = Field<ListView>(form, "listViewExcludedUsers");
                // The list's grandparent is its tab page, which is selected before the item is
                // chosen.
                Field<TabControl>(form, "tabControlSettings").SelectedTab = (TabPage)excluded.Parent.Parent;
                // Item 0 is the loaded "svc*@corp.example", so only the added user remains.
                excluded.Items[0].Selected = true;
                Click(form, "ButtonExcludedUsersRemove_Click");
                Call(form, "SaveFileConfig");
            });
            // Loading and saving the result again shows the new entries survive a second read.
            WithForm(form => Call(form, "SaveFileConfig"));
            var saved = ReadConfig();
            Assert.Equal("127.0.0.1;10.0.0.0/8;192.168.1.7/24", saved["allowedIP"]);
            // The IPv6 address is written as "::1:9997", without brackets.
            Assert.Equal("127.0.0.1:9999;127.0.0.2:9998;::1:9997;", saved["listeningIP"]);
            Assert.Equal("backup@corp.example", saved["excludedUsers"]);
        }

        [Fact]
        public void Revert_DropsAddedRemoteMonitorsAndFilterRulesTheFileLacks()
        {
            var settings = Settings();
            // The file lacks remote monitors and filter rules, so reverting to it must empty both
            // lists.
            settings.Remove("remoteMonitors");
            settings.Remove("filteredIP");
            settings.Remove("filteredIPComments");
            WriteConfig(settings);
            WithForm(form =>
            {
                Field<TextBox>(form, "textBoxRemoteName").Text = "ws02";
                Click(form, "buttonRemoteAdd_Click");
                Field<TextBox>(form, "txtIpfilter").Text = "10.1.2.0/24";
                Field<ComboBox>(form, "action_combobox").SelectedItem = "Allow";
                Click(form, "add_button_Click");
                Click(form, "revertSubMenu_Click");
                Assert.Empty(Field<ListView>(form, "listViewRemoteMonitors").Items);
                Assert.Empty(Field<DataGridView>(form, "ipfilter_grid").Rows);
                Call(form, "SaveFileConfig");
            });
            // After the revert the save writes neither key.
            Assert.DoesNotContain("remoteMonitors", ReadConfig().Keys);
            Assert.DoesNotContain("filteredIP", ReadConfig().Keys);
        }

        [Fact]
        public void ServiceMenu_StartsAndStopsTheService()
        {
            // A free port is used so the service's listener can be detected once it is running.
            var port = Service.Harness.FreePort();
            var settings = Settings();
            settings["listeningIP"] = $"127.0.0.1:{port};";
            WriteConfig(settings);

            WithForm(form =>
            {
                // dynamic lets the test call Refresh and read Status without naming the field's
                // type.
                dynamic service = typeof(SettingsForm).GetField("m_Service", Private).GetValue(form);
                Click(form, "startToolStripMenuItem_Click");
                // Status is read after Refresh so it reflects the click.
                service.Refresh();
                Assert.Equal("Running", service.Status.ToString());
                // The service counts as listening once a TCP connection to the port succeeds,
                // tried for up to 20 seconds.
                Assert.True(Service.Harness.WaitFor(() =>
                {
                    try { new System.Net.Sockets.TcpClient("127.0.0.1", port).Close(); return true; }
                    catch (System.Net.Sockets.SocketException) { return false; }
                }));

                Click(form, "stopToolStripMenuItem_Click");
                service.Refresh();
                Assert.Equal("Stopped", service.Status.ToString());
            });
        }
    }
}
