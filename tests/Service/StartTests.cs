/*
 * Tests service start-up paths: reading the config through the private ReadConfigurationFile and
 * settings members of IDA.IDA, running IDA.exe under mono in debug mode as a child process whose
 * port is already taken, and the private user table printer of Program with the console
 * redirected. Private members are reached by reflection with one set of binding flags.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using IDA.Authentication;
using IDA.Common.Enums;
using Xunit;

namespace IDA.Tests.Service
{
    public class StartTests
    {
        /// <summary>
        /// Static is included so the same flags find the static printer on Program as well as
        /// instance members.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        [Fact]
        public void ReadConfiguration_AppliesKeysInFileOrder_ReadsRefreshTimeout_AndLeavesTheFileAsItWas()
        {
            // The config file of the running process, which ReadConfigurationFile reads.
            var path = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            // filteredIP holds only a space and sits after defaultAction, and the rule it yields
            // is expected below to carry that Deny; refreshTimeout and timeout are in seconds.
            const string config = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <appSettings>
    <add key=""defaultAction"" value=""Deny"" />
    <add key=""filteredIP"" value="" "" />
    <add key=""refreshTimeout"" value=""120"" />
    <add key=""timeout"" value=""300"" />
    <add key=""listeningIP"" value=""127.0.0.1:9998"" />
  </appSettings>
</configuration>";
            File.WriteAllText(path, config);
            try
            {
                var service = new global::IDA.IDA();
                var read = typeof(global::IDA.IDA).GetMethod("ReadConfigurationFile", Private);
                Assert.True((bool)read.Invoke(service, null));
                // Reading twice must still leave one filter rule, so a second read does not add to
                // the first one's results.
                Assert.True((bool)read.Invoke(service, null));

                var settings = (IDASettings)typeof(global::IDA.IDA).GetField("settings", Private).GetValue(service);
                var rule = Assert.Single(settings.FilteredIP);
                Assert.Equal(ActionState.Deny, rule.IPFilterAction);
                Assert.Equal(TimeSpan.FromSeconds(120), settings.RefreshTimeout);
                Assert.Equal(TimeSpan.FromSeconds(300), settings.Timeout);
                Assert.Equal("127.0.0.1:9998", Assert.Single(settings.ListeningIPAddresses).ToString());
                // The file must be unchanged byte for byte after both reads.
                Assert.Equal(config, File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void DebugMode_KeepsTakingCommandsWhenItsPortIsTaken()
        {
            // Holds a loopback port so the child's listening address below is already in use.
            var taken = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            var folder = Path.Combine(Path.GetTempPath(), "ida-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The child runs from its own folder with copies of IDA.exe, its libraries and
            // NLog.config, so the IDA.exe.config written there is the one it reads.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith("IDA.exe") || f.EndsWith("NLog.config")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            Harness.WriteConfig(Path.Combine(folder, "IDA.exe.config"), new Dictionary<string, string>
            {
                ["encryption"] = Harness.SharedKey, ["allowedIP"] = "127.0.0.1", ["listeningIP"] = $"127.0.0.1:{((IPEndPoint)taken.LocalEndpoint).Port}",
            });
            var start = new ProcessStartInfo("mono", "IDA.exe debug") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // The child inherits this process's environment; only the event folder is pointed into
            // its own folder.
            start.EnvironmentVariables["IDA_EVENTLOG_DIR"] = Path.Combine(folder, "eventlogs");
            try
            {
                using (var process = Process.Start(start))
                {
                    // Gives the child time to start and fail to bind before commands are sent.
                    Thread.Sleep(3000);
                    process.StandardInput.WriteLine("listusers");
                    process.StandardInput.WriteLine("quit");
                    // ReadToEnd returns only when the child closes its output, which quit leads
                    // to; the 30-second wait then checks it exited, with code 0.
                    var output = process.StandardOutput.ReadToEnd();
                    Assert.True(process.WaitForExit(30000));
                    Assert.Contains("No users are currently authenticated.", output);
                    Assert.Equal(0, process.ExitCode);
                }
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void ListUsers_PrintsATableOfSignedInUsers_OrSaysThereAreNone()
        {
            var print = typeof(global::IDA.IDA).Assembly.GetType("IDA.Program").GetMethod("PrintLoggedInUsersList", Private);
            // 45 characters, so the row expected below shows the name cut to 40.
            var longName = new string('a', 45);
            var user = new UserLoginInfo(new AccountInfo("S-1-5-21-1-2-3-1105", "corp.example", longName), new[] { new GroupInfo("S-1-5-21-1-2-3-513", "Staff") },
                IPAddress.Parse("10.0.0.5"), DateTime.Now, TimeSpan.FromMinutes(90).Add(TimeSpan.FromSeconds(30)));
            var output = new StringWriter();
            var console = Console.Out;
            // Console.Out is restored in finally even if the call throws, so later tests write to
            // the real console.
            Console.SetOut(output);
            try
            {
                print.Invoke(null, new object[] { new List<UserLoginInfo> { user } });
                print.Invoke(null, new object[] { new List<UserLoginInfo>() });
            }
            finally
            {
                Console.SetOut(console);
            }

            // The first call prints a header on the first line and its user row on the fifth; the
            // second call, with an empty list, prints its message on the sixth.
            var lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal("Currently authenticated users:", lines[0]);
            // Trailing padding is trimmed on both sides; the address is padded to 16 columns
            // before the duration.
            Assert.Equal((new string('a', 40) + " 10.0.0.5        1h 30m").TrimEnd(), lines[4].TrimEnd());
            Assert.Equal("No users are currently authenticated.", lines[5]);
        }
    }
}
