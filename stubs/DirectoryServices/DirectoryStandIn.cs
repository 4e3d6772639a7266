/*
 * Stand-in for Active Directory (System.DirectoryServices, System.DirectoryServices.ActiveDirectory
 * and System.DirectoryServices.AccountManagement), which Mono can't do and this machine has no
 * domain controller for. It is compiled into IDA in place of those assemblies where the build is
 * not for Windows. The domain controller is a directory file (XML): the IDA_DIRECTORY_FILE
 * environment variable, or "directory.xml" beside IDA.exe. The file is read on every lookup, so an
 * edit takes effect at once. Only the members the program calls are here.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
    internal class DirectoryFile
    {
        internal static string Path => Environment.GetEnvironmentVariable("IDA_DIRECTORY_FILE")
            ?? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory.xml");

        internal static List<XElement> Domains()
        {
            if (!File.Exists(Path))
                throw new ActiveDirectoryServerDownException($"No directory at {Path}");
            return XDocument.Load(Path).Root.Elements("domain").ToList();
        }

        internal static XElement FindDomain(string name) => Domains().FirstOrDefault(d => IsNamed(d, name));

        /// <summary>
        /// A domain is named by its short or full name, case-insensitively.
        /// </summary>
        internal static bool IsNamed(XElement domain, string name) =>
            string.Equals((string)domain.Attribute("name"), name, StringComparison.OrdinalIgnoreCase)
            || string.Equals((string)domain.Attribute("dns"), name, StringComparison.OrdinalIgnoreCase);
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message) { }
    }

    public class ActiveDirectoryOperationException : Exception
    {
        public ActiveDirectoryOperationException(string message) : base(message) { }
    }

    public class ActiveDirectoryServerDownException : Exception
    {
        public ActiveDirectoryServerDownException(string message) : base(message) { }
    }

    public enum DirectoryContextType
    {
        Domain = 0
    }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name)
        {
            Name = name;
        }

        internal string Name { get; }
    }

    public class Domain
    {
        private Domain(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The full (DNS) name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Finds a domain by its short or full name, case-insensitively.
        /// </summary>
        public static Domain GetDomain(DirectoryContext context)
        {
            return Of(DirectoryFile.FindDomain(context.Name)
                ?? throw new ActiveDirectoryObjectNotFoundException($"Domain {context.Name} does not exist or could not be contacted"));
        }

        internal static Domain Of(XElement domain) => new Domain((string)domain.Attribute("dns"));
    }

    public class GlobalCatalog
    {
        internal GlobalCatalog(Domain domain)
        {
            Domain = domain;
        }

        public Domain Domain { get; }
    }

    public class Forest
    {
        private Forest(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The forest root domain's full name.
        /// </summary>
        public string Name { get; }

        public static Forest GetCurrentForest()
        {
            var root = DirectoryFile.Domains().FirstOrDefault()
                ?? throw new ActiveDirectoryOperationException("The directory holds no domain");
            return new Forest((string)root.Attribute("dns"));
        }

        /// <summary>
        /// One catalog per domain of the forest.
        /// </summary>
        public IEnumerable FindAllGlobalCatalogs() => DirectoryFile.Domains().Select(d => new GlobalCatalog(Domain.Of(d))).ToList();
    }
}

namespace System.DirectoryServices
{
    using System.DirectoryServices.ActiveDirectory;

    public enum AuthenticationTypes
    {
        None = 0,
        Secure = 1
    }

    public class PropertyValueCollection : List<object>
    {
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public PropertyValueCollection this[string name]
        {
            get
            {
                if (!values.TryGetValue(name, out var value))
                    values[name] = value = new PropertyValueCollection();
                return value;
            }
        }
    }

    /// <summary>
    /// "LDAP://domain" is a domain, "GC://forest" every domain of the forest; an entry found by a
    /// search is that user or group.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        private readonly XElement entry;

        public DirectoryEntry(string path)
        {
            Path = path;
        }

        internal DirectoryEntry(XElement entry)
        {
            this.entry = entry;
            Properties["objectSid"].Add(Binary((string)entry.Attribute("sid")));
            Properties["name"].Add((string)entry.Attribute(entry.Name == "user" ? "sam" : "name"));
        }

        internal string Path { get; }

        public AuthenticationTypes AuthenticationType { get; set; }

        public PropertyCollection Properties { get; } = new PropertyCollection();

        /// <summary>
        /// Loads tokenGroups, a constructed attribute: the binary SIDs of the user's groups.
        /// </summary>
        public void RefreshCache(string[] propertyNames)
        {
            if (entry != null && propertyNames.Contains("tokenGroups", StringComparer.OrdinalIgnoreCase))
            {
                Properties["tokenGroups"].Clear();
                var sids = ((string)entry.Attribute("groups") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Properties["tokenGroups"].AddRange(sids.Select(Binary));
            }
        }

        /// <summary>
        /// The users and groups under this root; a path to an unknown domain fails as an
        /// unreachable server does.
        /// </summary>
        internal IEnumerable<XElement> Objects()
        {
            var match = Regex.Match(Path ?? "", @"^(LDAP|GC)://(.+)$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new COMException($"Invalid directory path {Path}");
            var domains = DirectoryFile.Domains();
            if (match.Groups[1].Value.ToUpperInvariant() == "LDAP")
                domains = domains.Where(d => DirectoryFile.IsNamed(d, match.Groups[2].Value)).ToList();
            else if (!string.Equals((string)domains.FirstOrDefault()?.Attribute("dns"), match.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                domains.Clear();
            if (!domains.Any())
                throw new COMException($"The server is not operational: {Path}");
            return domains.SelectMany(d => d.Elements());
        }

        internal static byte[] Binary(string sid)
        {
            var identifier = new SecurityIdentifier(sid);
            var bytes = new byte[identifier.BinaryLength];
            identifier.GetBinaryForm(bytes, 0);
            return bytes;
        }

        public void Dispose() { }
    }

    public class ResultPropertyCollection
    {
        private readonly PropertyCollection properties;

        internal ResultPropertyCollection(PropertyCollection properties)
        {
            this.properties = properties;
        }

        public PropertyValueCollection this[string name] => properties[name];
    }

    public class SearchResult
    {
        private readonly XElement entry;

        internal SearchResult(XElement entry)
        {
            this.entry = entry;
            Properties = new ResultPropertyCollection(new DirectoryEntry(entry).Properties);
        }

        public ResultPropertyCollection Properties { get; }

        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry(entry);
    }

    /// <summary>
    /// Understands the filters ADHelper writes: (samAccountName=…), (userPrincipalName=…) and
    /// (objectSid=S-1-…), with the \5c \2a \28 \29 \00 escapes.
    /// </summary>
    public class DirectorySearcher
    {
        public DirectoryEntry SearchRoot { get; set; }

        public string Filter { get; set; }

        public System.Collections.Specialized.StringCollection PropertiesToLoad { get; } = new System.Collections.Specialized.StringCollection();

        public SearchResult FindOne()
        {
            var match = Regex.Match(Filter ?? "", @"^\((samAccountName|userPrincipalName|objectSid)=(.*)\)$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new COMException($"The search filter is invalid: {Filter}");
            var value = Regex.Replace(match.Groups[2].Value, @"\\([0-9a-fA-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
            var attribute = match.Groups[1].Value.ToLowerInvariant() == "samaccountname" ? "sam" : match.Groups[1].Value.ToLowerInvariant() == "userprincipalname" ? "upn" : "sid";
            var found = SearchRoot.Objects().FirstOrDefault(o => string.Equals((string)o.Attribute(attribute), value, StringComparison.OrdinalIgnoreCase));
            return found == null ? null : new SearchResult(found);
        }
    }
}

namespace System.DirectoryServices.AccountManagement
{
    using System.DirectoryServices.ActiveDirectory;

    public enum ContextType
    {
        Machine = 0,
        Domain = 1
    }

    /// <summary>
    /// A domain of the directory file; a null name is the forest root's domain.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
            Domain = name == null ? DirectoryFile.Domains().FirstOrDefault() : DirectoryFile.FindDomain(name);
        }

        internal XElement Domain { get; }

        public void Dispose() { }
    }

    public class UserPrincipal : IDisposable
    {
        private UserPrincipal(string sid)
        {
            Sid = new SecurityIdentifier(sid);
        }

        public SecurityIdentifier Sid { get; }

        /// <summary>
        /// Finds a user of the context's domain by "name@domain", sAMAccountName or
        /// userPrincipalName; null when there is none.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var domain = context.Domain;
            var user = domain?.Elements("user").FirstOrDefault(u =>
                string.Equals((string)u.Attribute("sam"), identityValue, StringComparison.OrdinalIgnoreCase)
                || string.Equals((string)u.Attribute("upn"), identityValue, StringComparison.OrdinalIgnoreCase)
                || new[] { "name", "dns" }.Any(d => string.Equals((string)u.Attribute("sam") + "@" + (string)domain.Attribute(d), identityValue, StringComparison.OrdinalIgnoreCase)));
            return user == null ? null : new UserPrincipal((string)user.Attribute("sid"));
        }

        public void Dispose() { }
    }
}
