/*
 * Holds the service settings and their defaults. The service fills one instance from the
 * application config at start. It then passes the values to the directory helper, the
 * authentication manager, the log parser, the event monitors and the listeners.
 */
using System;
using System.Collections.Generic;
using System.Net;
using IDA.Common.Models;
using IDA.Common.Enums;

namespace IDA
{
    public class IDASettings
    {
        /// <summary>
        /// 36000 seconds is 10 hours. This is the login timeout handed to the authentication
        /// manager, and the timeout config key replaces it.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(36000);
        /// <summary>
        /// Set only when the encryption setting yields a non-null key. Each listener receives this
        /// key; without one, no peer can negotiate.
        /// </summary>
        public byte[] EncryptionKey { get; set; }
        /// <summary>
        /// Passed to every listener together with the key.
        /// </summary>
        public List<IPNetwork> AllowedNetworks { get; set; } = new List<IPNetwork>();
        public List<string> ExcludedUsers { get; set; } = new List<string>();
        public List<IPEndPoint> ListeningIPAddresses { get; set; } = new List<IPEndPoint>();
        public ActionState DefaultAction { get; set; } = ActionState.Allow;
        /// <summary>
        /// Built from the filteredIP setting, using whatever DefaultAction holds when that key is
        /// read.
        /// </summary>
        public List<FilteredIp> FilteredIP { get; set; } = new List<FilteredIp>();
        public bool QueryGC { get; set; } = true;
        public bool TSVIP { get; set; } = false;
        public bool LocalMonitorEnabled { get; set; } = true;
        public List<string> RemoteMonitors { get; set; } = new List<string>();
        public TimeSpan RefreshTimeout { get; set; } = TimeSpan.FromSeconds(60);
    }
}
