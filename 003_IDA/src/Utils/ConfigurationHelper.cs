/*
 * Turns semicolon-separated configuration strings into typed settings: excluded user names,
 * allowed networks, an encryption key from hex, a timeout, and address-port pairs to listen on.
 * The parsers log through ConsoleHelper and do not throw. On blank or failing input they return an
 * empty list, an allow-all default, null or 60. IPAddressCollection walks each single address of
 * an IPNetwork and is both the sequence and its own enumerator, so every foreach over one instance
 * shares the same position.
 */
using System;
using System.Net;
using System.Globalization;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Linq;
using System.Collections;

namespace IDA.Utils
{
    internal class ConfigurationHelper
    {
        #region Internal methods
        /// <summary>
        /// Splits on ';' and keeps every non-blank piece as given, without trimming, so " bob"
        /// keeps its space and duplicates stay. Blank input is turned into an exception so the same
        /// catch handles it, which leaves an empty list.
        /// </summary>
        internal static List<string> GetExcludedUsers(string excludedUsers)
        {
            List<string> excludedUsersCollection = new List<string>();

            try
            {
                if (string.IsNullOrWhiteSpace(excludedUsers))
                {
                    throw new ArgumentException("Excluded users key (excludedUsers) was not found in the configuration");
                }

                ConsoleHelper.InfoLine("Excluded Users: {0} ", excludedUsers);
                string[] users = excludedUsers.Split(';');

                foreach (string user in users)
                {
                    if (!string.IsNullOrWhiteSpace(user))
                    {
                        excludedUsersCollection.Add(user);
                    }
                }
            }
            catch (Exception ex)
            {
                ConsoleHelper.ErrorLine(ex.ToString());
                excludedUsersCollection.Clear();
                ConsoleHelper.WarnLine("Since the excludedUsers value in configuration is invalid, IDA will allow all users.");
            }

            return excludedUsersCollection;
        }

        internal static List<IPNetwork> GetAllowedNetworks(string allowedNetworks)
        {
            List<IPNetwork> networks = new List<IPNetwork>();

            try
            {
                if (string.IsNullOrWhiteSpace(allowedNetworks))
                {
                    throw new ArgumentException("Allowed IP addresses key (allowedIP) was not found in the configuration");
                }

                ConsoleHelper.InfoLine("Allowed Networks: {0} ", allowedNetworks);
                string[] addresses = allowedNetworks.Split(';');

                foreach (string address in addresses)
                {
                    if (!string.IsNullOrWhiteSpace(address))
                    {
                        ConsoleHelper.InfoLine("Parsing address : {0}", address);
                        string networkAddress = address;

                        if (!networkAddress.Contains("/"))
                        {
                            networkAddress += "/32";
                        }

                        IPNetwork network = null;
                        IPNetwork.TryParse(networkAddress, out network);

                        if (network == null)
                        {
                            ConsoleHelper.ErrorLine("Failed to parse {0}", address);
                            continue;
                        }

                        ConsoleHelper.InfoLine("Adding to allowed networks - Address : {0}  Subnet: {1}", network.Network.ToString(), network.Netmask.ToString());
                        networks.Add(network);
                    }
                }
            }
            catch (Exception ex)
            {
                ConsoleHelper.ErrorLine(ex.ToString());
                // Clearing first makes the fallback network the only entry, never mixed with
                // networks parsed before the failure.
                networks.Clear();
                ConsoleHelper.WarnLine("Since the allowedIP value in configuration is invalid, IDA will allow connections from all ip addresses.");

                networks.Add(IPNetwork.Parse(IPAddress.Any, IPAddress.Any)); // 0.0.0.0/0, every address
            }

            return networks;
        }

        /// <summary>
        /// Reads two hex characters per byte, so "0A1F" has length 4 and gives key[0] = 0x0A and
        /// key[1] = 0x1F. With an odd length the last character is left out, because the length is
        /// halved with integer division. A null or non-hex string throws inside the try, is logged,
        /// and the method returns null, so callers must check for null.
        /// </summary>
        internal static byte[] GetEncryptionKey(string strKey)
        {
            try
            {
                byte[] key = new byte[strKey.Length / 2];

                for (int x = 0, i = 0; x < key.Length; x++, i += 2)
                {
                    string hex = new string(new[] { strKey[i], strKey[i + 1] });
                    key[x] = byte.Parse(hex, NumberStyles.HexNumber);
                }
                return key;
            }
            catch (Exception ex)
            {
                ConsoleHelper.ErrorLine("Failed to read encryption key");
                ConsoleHelper.ErrorLine(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Any string Int32.TryParse accepts is returned as is, including zero or negatives such as
        /// "-5". Null, blank or non-numeric input gives 60, which the warning calls minutes.
        /// </summary>
        internal static int GetUserTimeOut(string timeOut)
        {
            int userTimeOut = 0;

            if (!Int32.TryParse(timeOut, out userTimeOut))
            {
                ConsoleHelper.WarnLine("Timeout value is not valid. Setting default value i.e. 60 mins");
                userTimeOut = 60;
            }

            return userTimeOut;
        }

        internal static Dictionary<IPAddress, int> GetListeningIpAddresses(string listeningIPs)
        {
            Dictionary<IPAddress, int> listeningIpAddress = new Dictionary<IPAddress, int>();

            try
            {
                if (string.IsNullOrWhiteSpace(listeningIPs))
                {
                    throw new ArgumentException("Listening ip address value is incorrect in configuration file");
                }

                string[] ipAddresses = listeningIPs.Split(';');
                foreach (string ipAddress in ipAddresses)
                {
                    if (!string.IsNullOrWhiteSpace(ipAddress))
                    {
                        // The port follows the last ':', since an IPv6 address holds colons too. An
                        // entry without ':' fails in Substring. That jumps to the catch, which
                        // replaces the whole result.
                        string[] addresses = new[] { ipAddress.Substring(0, ipAddress.LastIndexOf(':')), ipAddress.Substring(ipAddress.LastIndexOf(':') + 1) };
                        addresses[0] = addresses[0].TrimEnd(';');
                        addresses[1] = addresses[1].TrimEnd(';');
                        IPAddress ip;
                        int port = 0;

                        // An entry whose address or port fails to parse is skipped without a log
                        // line, and a repeated address keeps the port of its first entry. The map
                        // can therefore end up empty without reaching the fallback.
                        if (IPAddress.TryParse(addresses[0], out ip) && !listeningIpAddress.ContainsKey(ip) && Int32.TryParse(addresses[1], out port))
                        {
                            listeningIpAddress.Add(ip, port);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ConsoleHelper.ErrorLine(ex.ToString());
                // Entries added before the exception are dropped, so the result is either the
                // parsed map or the single fallback of IPAddress.Any with port 0.
                listeningIpAddress.Clear();
                ConsoleHelper.WarnLine("Since the listeningIP value in configuration is invalid, IDA will allow connections from all ip addresses.");
                listeningIpAddress.Add(IPAddress.Any, 0);
            }

            return listeningIpAddress;
        }
        #endregion
    }

    /// <summary>
    /// Both GetEnumerator methods return the instance itself, so all loops share _enumerator. After
    /// one full pass MoveNext keeps returning false until Reset is called.
    /// </summary>
    public class IPAddressCollection : IEnumerable<IPAddress>, IEnumerable, IEnumerator<IPAddress>, IDisposable, IEnumerator
    {
        IPNetwork _ipnetwork;
        /// <summary>
        /// Position of the current address. -1 means before the first, so the first MoveNext moves
        /// to 0. It is held as a double to match Count and the indexer.
        /// </summary>
        double _enumerator;

        internal IPAddressCollection(IPNetwork ipnetwork)
        {
            _ipnetwork = ipnetwork;
            _enumerator = -1;
        }
        public double Count
        {
            get
            {
                // Every address of the network, so a /24 gives 256 and a /32 gives 1.
                return _ipnetwork.Total;
            }
        }
        public IPAddress this[double i]
        {
            get
            {
                if (i >= Count)
                    throw new ArgumentOutOfRangeException("i");

                IPNetworkCollection sub = IPNetwork.Subnet(_ipnetwork, 32);
                return sub[i].Network;
            }
        }

        #region IEnumerable, IEnumerator

        IEnumerator<IPAddress> IEnumerable<IPAddress>.GetEnumerator()
        {
            return this;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this;
        }

        public IPAddress Current
        {
            get
            {
                // Reads through the indexer, so the address is rebuilt on every access, and
                // reading before the first MoveNext passes -1 to it.
                return this[_enumerator];
            }
        }

        public void Dispose()
        { }

        object IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        /// <summary>
        /// For a /30 network Count is 4, so four calls return true for indices 0 to 3 and the fifth
        /// returns false. The index keeps growing on later calls.
        /// </summary>
        public bool MoveNext()
        {
            _enumerator++;

            if (_enumerator >= Count)
                return false;
            else
                return true;
        }

        public void Reset()
        {
            _enumerator = -1;
        }
        #endregion
    }
}
