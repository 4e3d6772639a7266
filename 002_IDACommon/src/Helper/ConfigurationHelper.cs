using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using IDA.Common.Models;
using IDA.Common.Enums;
using NLog;

namespace IDA.Common.Helper
{
    public class ConfigurationHelper
    {
        private static readonly Logger AnotarLogger = LogManager.GetLogger("IDA.Common.Helper.ConfigurationHelper");

        /// <summary>
        /// converts semi-colon space separated string into list of string
        /// </summary>
        /// <param name="valueString">semi-colon ';' space separated strings</param>
        /// <returns></returns>
        public static List<string> GetValuesAsList(string valueString)
        {
            // Pieces keep their surrounding spaces and only fully blank ones are dropped, so "a;
            // b;;" yields "a" and " b"; null or blank input gives an empty list, never null.
            List<string> oList = new List<string>();
            if (!string.IsNullOrWhiteSpace(valueString))
            {
                foreach (var value in valueString.Split(';'))
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        oList.Add(value);
                    }
                }
            }
            return oList;
        }

        /// <summary>
        /// expands CIDR notation from string into Networks list
        /// </summary>
        /// <param name="networkString"></param>
        /// <returns></returns>
        public static List<IPNetwork> GetAllowedNetworks(string networkString)
        {
            List<IPNetwork> networkList = new List<IPNetwork>();
            if (!string.IsNullOrWhiteSpace(networkString))
            {
                foreach (var value in networkString.Split(';'))
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        var network = value;
                        if (!network.Contains("/"))
                        {
                            network += "/32";
                        }

                        IPNetwork address;
                        IPNetwork.TryParse(network, out address);
                        if (address!=null)
                        {
                            networkList.Add(address);
                        }
                        else
                        {
                            AnotarLogger.Warn("Failed to parse address {0}", value);
                        }
                    }
                }
            }
            else
            {
                networkList.Add(IPNetwork.Parse(@"0.0.0.0/0"));
            }
            return networkList;
        }

        /// <summary>
        /// converts key from string into byte[]
        /// </summary>
        /// <param name="strKey"></param>
        /// <returns>returns Hex key, ex: "01AF3E"=>>[0x01,0xAF,0x3E]</returns>
        public static byte[] GetEncryptionKey(string strKey)
        {
            try
            {
                // Each byte takes two characters and the length is halved with truncation, so for
                // "0A1" the array holds one byte, 0x0A, and the trailing '1' is ignored.
                byte[] retByte = new byte[(strKey.Length / 2)];
                for (var i = 0; i < retByte.Length; i++)
                {
                    var hexPair = new string(new char[] { strKey[i * 2], strKey[(i * 2) + 1] });
                    retByte[i] = byte.Parse(hexPair, System.Globalization.NumberStyles.HexNumber);
                }
                return retByte;
            }
            catch (Exception ex)   
            {
                // Null input or a non-hex pair ends here, so callers receive null instead of an
                // exception and must check for it.
                AnotarLogger.ErrorException("Failed to read encryption key", ex);
            }
            return null;
        }

        /// <summary>
        /// parses string into int value
        /// </summary>
        /// <param name="timeOut"></param>
        /// <returns>returns value in seconds</returns>
        public static int GetUserTimeOut(string timeOut)
        {
            int userTimeOut;
            // Any text int.TryParse rejects, including null, empty or a value beyond Int32 range,
            // gives 60; zero and negative numbers pass through unchanged.
            if (!int.TryParse(timeOut, out userTimeOut))
            {
                AnotarLogger.Warn("Timeout value is not valid. Setting default value i.e. 60s");
                userTimeOut = 60;
            }
            return userTimeOut;
        }

        /// <summary>
        /// retrives all Network interaces, Ip addresses and port from string of semi-colons string
        /// </summary>
        /// <param name="listeningIPs">semicolons seperated ip address and port</param>
        /// <returns>returns list of Network interfaces</returns>
        public static List<IPEndPoint> GetListeningIpAddresses(string listeningIPs){

            List<IPEndPoint> lsListeningIPs = new List<IPEndPoint>();
            try
            {
                // Blank input throws only so the catch below logs it and the default endpoint is
                // used.
                if (string.IsNullOrWhiteSpace(listeningIPs))
                {
                        throw new ArgumentException("Listening ip address value is incorrect in configuration file");
                }
                foreach (string ipAddress in listeningIPs.Split(';'))
                {
                    if (!string.IsNullOrWhiteSpace(ipAddress))
                    {
                        // The address is the text before the last ':' (an IPv6 address holds
                        // colons too) and the port the text after it; an entry with no ':' throws
                        // in Substring, which the catch turns into the default for the whole
                        // setting.
                        var arrStrIPs = new[] { ipAddress.Substring(0, ipAddress.LastIndexOf(':')), ipAddress.Substring(ipAddress.LastIndexOf(':') + 1) };
                        arrStrIPs[0] = arrStrIPs[0].TrimEnd(';');
                        arrStrIPs[1] = arrStrIPs[1].TrimEnd(';');

                        IPAddress ip;
                        int port;
                        // An entry whose address or port fails to parse is skipped silently
                        // without discarding the others.
                        if (IPAddress.TryParse(arrStrIPs[0], out ip) && int.TryParse(arrStrIPs[1],out port))
                        {
                            // A port outside 0 to 65535 makes IPEndPoint throw
                            // ArgumentOutOfRangeException, which also reaches the catch.
                            IPEndPoint endPoint = new IPEndPoint(ip, port);
                            if (!lsListeningIPs.Contains(endPoint))
                            {
                                lsListeningIPs.Add(endPoint);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AnotarLogger.ErrorException(ex.Message, ex);
                // One failure discards endpoints already collected, so the result is either the
                // parsed entries or the default alone.
                lsListeningIPs.Clear();
                AnotarLogger.Warn("Since the listeningIP value in configuration is invalid, IDA will allow connections from all ip addresses.");
            }
            // By default listen 9999 port to all connections
            if (!lsListeningIPs.Any())
            {
                lsListeningIPs.Add(new IPEndPoint(IPAddress.Any, 9999));
            }
            return lsListeningIPs;
        }

        /// <summary>
        /// converts IDA semicolon separated ip addresses into FilteredIp models
        /// </summary>
        /// <param name="filteredIPs"></param>
        /// <returns></returns>
        public static List<FilteredIp> GetFilteredIPAddresses(string filteredIPs, ActionState defaultAction)
        {
            List<FilteredIp> filteredIpAddresses = new List<FilteredIp>();
            try
            {
            // Blank input is routed through the catch, so it produces the single fallback rule
            // instead of an empty list.
            if (string.IsNullOrEmpty(filteredIPs) || string.IsNullOrWhiteSpace(filteredIPs))
            {
                    throw new ArgumentException("Filtered IP address value is incorrect in configuration file");
            }
                foreach (string ipAddress in filteredIPs.Split(';'))
                {
                    if (!string.IsNullOrEmpty(ipAddress) && !string.IsNullOrWhiteSpace(ipAddress))
                    {
                        // Rules must start with '+' for allow or '-' for deny; other entries are
                        // logged and left out without affecting the rest.
                        if (ipAddress.First() != '+' && ipAddress.First() !='-')
                        {
                            AnotarLogger.Error("Malformed configuration for filtered ip, ignoreing entry: {0}", ipAddress);
                        }
                        else
                        {
                            var action = ipAddress[0] == '+' ? ActionState.Allow : ActionState.Deny;
                            var strIp = ipAddress.TrimStart('+').TrimStart('-');
                            // Entries IpInRangeNetwork rejects are dropped without a log line, and
                            // rules keep their order from the string; if every entry is rejected
                            // the list is empty, not the fallback.
                            if (!string.IsNullOrEmpty(strIp) && !string.IsNullOrWhiteSpace(strIp) && IpInRangeNetwork(strIp))
                            {
                                var filteredIP = new FilteredIp(strIp, action);
                                filteredIpAddresses.Add(filteredIP);
                            }
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                AnotarLogger.ErrorException(ex.Message, ex);
                filteredIpAddresses.Clear();
                AnotarLogger.Warn("Since the filtered IP value in configuration is invalid, IDA will {0} connections from all ip addresses.", defaultAction);
                
                var actionState = defaultAction == ActionState.Allow ? ActionState.Allow : ActionState.Deny;
                var filteredIP = new FilteredIp(IPAddress.Any.ToString(), actionState);
                filteredIpAddresses.Add(filteredIP);
            }
            return filteredIpAddresses;
        }


        /// <summary>
        /// checks if given IP is one of (i.e. SingleIp, RangeOfIp, Ip/CIDR ) IP
        /// </summary>
        /// <param name="strIp"></param>
        /// <returns></returns>
        public static bool IpInRangeNetwork(string strIp)
        {
            IPAddress ip;

                // The '-' test comes first, so text containing '-' is always handled as a range
                // even if it also holds '/'.
                if (strIp.Contains('-')) //range of ips
                {
                    var ips = strIp.Split('-');
                    if (ips.Count() != 2)
                    {
                        return false;
                    }
                    if (!IPAddress.TryParse(ips[0], out ip))
                    {
                        return false;
                    }
                    //continue only if type is IPv4
                    if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return false;
                    }
                    if (!IPAddress.TryParse(ips[1], out ip))
                    {
                        return false;
                    }
                    //continue only if type is IPv4
                    if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return false;
                    }
                    var lowerBound = BitConverter.ToUInt32(IPAddress.Parse(ips[0]).GetAddressBytes().Reverse().ToArray(), 0);
                    var upperBound = BitConverter.ToUInt32(IPAddress.Parse(ips[1]).GetAddressBytes().Reverse().ToArray(), 0);
                    if (lowerBound > upperBound)
                    {
                        return false;
                    }
                }
                else if (strIp.Contains('/')) //CIDR notation of ip
                {
                    var ips = strIp.Split('/');
                    if (ips.Count() != 2)
                    {
                        return false;
                    }
                    if (!IPAddress.TryParse(ips[0], out ip))
                    {
                        return false;
                    }
                    //continue only if type is IPv4
                    if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return false;
                    }

                    IPNetwork network;
                    // byte.Parse throws rather than returning false when the prefix is not a
                    // number from 0 to 255; inside GetFilteredIPAddresses that reaches its catch
                    // and replaces every rule with the fallback.
                    if (!IPNetwork.TryParse(ips[0], byte.Parse(ips[1]), out network))
                    {
                        return false;
                    }
                }
                else //single ip
                {
                    // A single address must parse as IPv4; IPv6 text returns false.
                    if (!IPAddress.TryParse(strIp, out ip))
                    {
                        return false;
                    }
                    //continue only if type is IPv4
                    if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return false;
                    }
                }
                return true;
        }

    }
}
