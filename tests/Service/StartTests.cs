using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using IDA.Authentication;
using IDA.Common.Enums;
using Xunit;

namespace IDA.Tests.Service
{
    public class StartTests
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        [Fact]
        public void ReadConfiguration_AppliesKeysInFileOrder_ReadsRefreshTimeout_AndLeavesTheFileAsItWas()
        {
            var path = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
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
                Assert.True((bool)read.Invoke(service, null));

                var settings = (IDASettings)typeof(global::IDA.IDA).GetField("settings", Private).GetValue(service);
                var rule = Assert.Single(settings.FilteredIP);
                Assert.Equal(ActionState.Deny, rule.IPFilterAction);
                Assert.Equal(TimeSpan.FromSeconds(120), settings.RefreshTimeout);
                Assert.Equal(TimeSpan.FromSeconds(300), settings.Timeout);
                Assert.Equal("127.0.0.1:9998", Assert.Single(settings.ListeningIPAddresses).ToString());
                Assert.Equal(config, File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ListUsers_PrintsATableOfSignedInUsers_OrSaysThereAreNone()
        {
            var print = typeof(global::IDA.IDA).Assembly.GetType("IDA.Program").GetMethod("PrintLoggedInUsersList", Private);
            var longName = new string('a', 45);
            var user = new UserLoginInfo(new AccountInfo("S-1-5-21-1-2-3-1105", "corp.example", longName), new[] { new GroupInfo("S-1-5-21-1-2-3-513", "Staff") },
                IPAddress.Parse("10.0.0.5"), DateTime.Now, TimeSpan.FromMinutes(90).Add(TimeSpan.FromSeconds(30)));
            var output = new StringWriter();
            var console = Console.Out;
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

            var lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal("Currently authenticated users:", lines[0]);
            Assert.Equal((new string('a', 40) + " 10.0.0.5        1h 30m").TrimEnd(), lines[4].TrimEnd());
            Assert.Equal("No users are currently authenticated.", lines[5]);
        }
    }
}
