/*
 * Sets up a fresh temporary folder for each test, points the service's event log and directory
 * environment variables at it, and builds the XML that tests put there. Events built by Logon,
 * VirtualIp and GroupChange are dropped in with Write, and group membership is changed with
 * AddGroups or SetGroups. All SIDs come from Sid, so rids line up between events and the directory
 * file. StartService writes settings into the running process's config file and starts the
 * service. The environment variables are process-wide, so a new Harness redirects every later read
 * of them, which is why the assembly runs tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using IDA.Authentication;
using IDA.Utils;
using Xunit;

// The stand-ins are set through environment variables, which every test shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IDA.Tests.Service
{
    /// <summary>
    /// Writes events into the event log stand-in's folder and directory files for the directory
    /// stand-in, both in a fresh temporary folder per test.
    /// </summary>
    internal class Harness
    {
        /// <summary>
        /// Log names passed to Write, each becoming a folder under the machine's event folder.
        /// </summary>
        public const string Security = "Security";
        public const string Tsvip = "Microsoft-Windows-TerminalServices-TSAppSrv-TSVIP/Admin";
        /// <summary>
        /// Sequence number shared by every log and machine of this harness, so file names record
        /// the order of all Writes.
        /// </summary>
        private int count;

        public Harness()
        {
            Root = Path.Combine(Path.GetTempPath(), "ida-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("IDA_EVENTLOG_DIR", Path.Combine(Root, "eventlogs"));
            DirectoryFile = Path.Combine(Root, "directory.xml");
            // The directory file is copied from the test output folder into Root, so AddGroups and
            // SetGroups edit only this test's copy.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory.xml"), DirectoryFile);
            Environment.SetEnvironmentVariable("IDA_DIRECTORY_FILE", DirectoryFile);
            // Mono's EventLog with a "local:" type keeps its logs and sources as files under the
            // given path; MakeSourceExist creates folders there.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "sources"));
        }

        public string Root { get; }

        public string DirectoryFile { get; }

        /// <summary>
        /// Appends the rid to one fixed prefix, so Sid(1105) and Sid(513) differ only in their last
        /// part.
        /// </summary>
        public static string Sid(int rid) => "S-1-5-21-1004336348-1177238915-682003330-" + rid;

        /// <summary>
        /// Defaults are a one-hour timeout and a one-minute refresh; excluded is passed through as
        /// given, empty when omitted.
        /// </summary>
        public static AuthenticationManager NewManager(TimeSpan? timeout = null, TimeSpan? refresh = null, params string[] excluded) =>
            new AuthenticationManager(timeout ?? TimeSpan.FromHours(1), refresh ?? TimeSpan.FromMinutes(1), excluded, new ADHelper(false, new List<string>()));

        /// <summary>
        /// Checks the condition before each 50 ms sleep, so a condition already true returns at
        /// once; after 20 seconds it returns false for the caller to assert instead of throwing. An
        /// exception from the condition propagates.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(20))
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static IEnumerable<string> Users(AuthenticationManager manager) =>
            manager.GetLoginUsers().Select(u => $"{u.Account.FullName} {u.IpAddress} {string.Join(",", u.Groups.Select(g => g.Name))}");

        /// <summary>
        /// Creates a folder named after the source under the Application log in the folder
        /// MONO_EVENTLOG_TYPE names.
        /// </summary>
        public void MakeSourceExist(string source) => Directory.CreateDirectory(Path.Combine(Root, "sources", "Application", source));

        /// <summary>
        /// Files go to Root/eventlogs/&lt;machine&gt;/&lt;log&gt;, the machine defaulting to this
        /// computer's name.
        /// </summary>
        public void Write(string log, string xml, string machine = null)
        {
            var folder = Path.Combine(Root, "eventlogs", machine ?? Environment.MachineName, log);
            Directory.CreateDirectory(folder);
            // count is incremented first, so the first event is 0001.xml; the text is written
            // under a .tmp name and then renamed, so a file with the .xml name only appears once
            // its content is complete.
            File.WriteAllText(Path.Combine(folder, $"{++count:D4}.xml.tmp"), xml);
            File.Move(Path.Combine(folder, $"{count:D4}.xml.tmp"), Path.Combine(folder, $"{count:D4}.xml"));
        }

        /// <summary>
        /// time defaults to the current UTC time and is written in round-trip "o" form; security,
        /// if given, goes inside System after TimeCreated.
        /// </summary>
        private static string SystemPart(int id, DateTime? time, string security = "") =>
            $@"<System><EventID>{id}</EventID><Level>0</Level><TimeCreated SystemTime=""{(time ?? DateTime.UtcNow):o}"" />{security}</System>";

        /// <summary>
        /// The SID is Sid(rid) unless sid is given, and id defaults to 4624; each other value is
        /// inserted as text into its Data element.
        /// </summary>
        public static string Logon(string user, int rid, string ip, string logonType = "3", string port = "49152", int id = 4624, string domain = "CORP", string sid = null, DateTime? time = null) =>
            $@"<Event xmlns=""http://schemas.microsoft.com/win/2004/08/events/event"">{SystemPart(id, time)}<EventData>
<Data Name=""TargetUserSid"">{sid ?? Sid(rid)}</Data><Data Name=""TargetUserName"">{user}</Data><Data Name=""TargetDomainName"">{domain}</Data>
<Data Name=""LogonType"">{logonType}</Data><Data Name=""IpAddress"">{ip}</Data><Data Name=""IpPort"">{port}</Data></EventData></Event>";

        /// <summary>
        /// The address goes in Param1 and the user in Param4, with Param3 fixed to CORP; the time
        /// is the current time.
        /// </summary>
        public static string VirtualIp(int id, string user, string ip) =>
            $@"<Event xmlns=""http://schemas.microsoft.com/win/2004/08/events/event"">{SystemPart(id, null, @"<Security UserID=""S-1-5-18"" />")}
<UserData><EventXML><Param1>{ip}</Param1><Param2>1</Param2><Param3>CORP</Param3><Param4>{user}</Param4></EventXML></UserData></Event>";

        /// <summary>
        /// The member's SID comes from memberRid and the group's from groupRid, with the group name
        /// as TargetUserName, so it matches groups made by AddGroups or SetGroups with the same
        /// rids.
        /// </summary>
        public static string GroupChange(int id, int memberRid, string group, int groupRid) =>
            $@"<Event xmlns=""http://schemas.microsoft.com/win/2004/08/events/event"">{SystemPart(id, null)}<EventData>
<Data Name=""MemberName"">CN=member,DC=corp,DC=example</Data><Data Name=""MemberSid"">{Sid(memberRid)}</Data>
<Data Name=""TargetUserName"">{group}</Data><Data Name=""TargetDomainName"">CORP</Data><Data Name=""TargetSid"">{Sid(groupRid)}</Data></EventData></Event>";

        /// <summary>
        /// Starts the service as Program does, on a config file with these settings, listening on
        /// a free port of 127.0.0.1.
        /// </summary>
        public global::IDA.IDA StartService(out int port, string allowedIP = "127.0.0.1", bool withKey = true)
        {
            port = FreePort();
            var settings = new Dictionary<string, string>
            {
                ["timeout"] = "3600", ["encryption"] = SharedKey, ["allowedIP"] = allowedIP, ["listeningIP"] = $"127.0.0.1:{port}",
                ["defaultAction"] = "Allow", ["refreshTimeout"] = "60", ["queryGc"] = "false", ["localMonitorEnabled"] = "true",
            };
            // Without a key the config has no encryption entry at all, not an empty one.
            if (!withKey)
                settings.Remove("encryption");
            // The path is the running process's own config file, which the service reads;
            // StartTests writes the same file.
            ConfigFile = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None).FilePath;
            WriteConfig(ConfigFile, settings);
            var service = new global::IDA.IDA();
            service.Start(null);
            return service;
        }

        /// <summary>
        /// A port of 127.0.0.1 that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port, which Stop releases for the
            // caller to use.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Writes one add element per pair in the dictionary's order, replacing any existing file,
        /// in the appSettings layout the service and the settings form read.
        /// </summary>
        public static void WriteConfig(string file, Dictionary<string, string> settings) =>
            new XDocument(new XElement("configuration", new XElement("appSettings",
                settings.Select(x => new XElement("add", new XAttribute("key", x.Key), new XAttribute("value", x.Value)))))).Save(file);

        public const string SharedKey = "00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF";

        public string ConfigFile { get; private set; }

        /// <summary>
        /// Adds groups to the directory file and makes the user a member of them.
        /// </summary>
        public void AddGroups(string sam, IEnumerable<string> names)
        {
            var doc = XDocument.Load(DirectoryFile);
            var domain = doc.Root.Element("domain");
            // Single throws unless exactly one user in the first domain element has this sam.
            var user = domain.Elements("user").Single(u => (string)u.Attribute("sam") == sam);
            // Rids start at 5001 on each call, so a second call makes groups with the same SIDs as
            // the first.
            var rid = 5000;
            foreach (var name in names)
            {
                domain.Add(new XElement("group", new XAttribute("name", name), new XAttribute("sid", Sid(++rid))));
                // The new SID is appended after a space; a user without a groups attribute gets a
                // list that starts with a space.
                user.SetAttributeValue("groups", (string)user.Attribute("groups") + " " + Sid(rid));
            }
            doc.Save(DirectoryFile);
        }

        /// <summary>
        /// Sets the SIDs of the groups a user of the directory file belongs to.
        /// </summary>
        public void SetGroups(string sam, params int[] groupRids)
        {
            var doc = XDocument.Load(DirectoryFile);
            // Replaces the whole list rather than adding to it; no rids gives an empty groups
            // attribute. Unlike AddGroups it finds the user anywhere in the document.
            doc.Descendants("user").Single(u => (string)u.Attribute("sam") == sam).SetAttributeValue("groups", string.Join(" ", groupRids.Select(Sid)));
            doc.Save(DirectoryFile);
        }
    }
}
