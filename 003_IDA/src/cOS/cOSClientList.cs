/*
 * The firewall peers admitted to the main phase. Adding a peer hands it the session key it
 * authenticated with; removing one closes its connection. Callers lock on the list itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace IDA.cOS
{
    public class cOSClientList : IEnumerable<cOSClient>
    {
        private readonly List<cOSClient> clients = new List<cOSClient>();

        /// <summary>
        /// Raised with the added peer as sender, after Count includes it.
        /// </summary>
        public event EventHandler ClientAdded;

        /// <summary>
        /// Raised with the removed peer as sender.
        /// </summary>
        public event EventHandler ClientRemoved;

        public int Count => clients.Count;

        public void Add(cOSClient client, byte[] key)
        {
            client.SetKey(key);
            if (clients.Contains(client))
                return;
            clients.Add(client);
            ClientAdded?.Invoke(client, EventArgs.Empty);
        }

        /// <summary>
        /// Closes the peer whether or not it was admitted, so refused connections end here too.
        /// </summary>
        public void Remove(cOSClient client)
        {
            if (clients.Remove(client))
                ClientRemoved?.Invoke(client, EventArgs.Empty);
            client.Close();
        }

        public void RemoveAll()
        {
            lock (this)
            {
                foreach (var client in clients.ToArray())
                    Remove(client);
            }
        }

        public IEnumerator<cOSClient> GetEnumerator() => clients.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
