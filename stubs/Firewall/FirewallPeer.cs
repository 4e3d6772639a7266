/*
 * Stand-in for a cOS Core firewall, the peer that connects to the service's listener. Written from
 * what cOSClient and cOSListener expect of their peer: it negotiates the protocol with an encrypted
 * challenge, authenticates with a fresh session key encrypted with the shared key, asks for the
 * list of signed-in users and prints every line the service sends, decrypted.
 *
 *   mono FirewallPeer.exe HOST PORT SHAREDKEYHEX [--proto 1]
 *
 * Each line typed on standard input (echo, getlist) is sent as the next SEQ command.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace FirewallPeer
{
    public class Peer : IDisposable
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly StreamReader reader;
        private readonly char proto;
        private byte[] key;
        private uint sequence = (uint)new Random().Next(1, 1000);

        public Peer(string host, int port, byte[] sharedKey, char proto = '2')
        {
            client = new TcpClient(host, port) { ReceiveTimeout = 30000 };
            stream = client.GetStream();
            reader = new StreamReader(stream, Encoding.ASCII);
            key = sharedKey;
            this.proto = proto;
        }

        /// <summary>
        /// Negotiation and authentication. Null once admitted, else the line that ended it (an
        /// ERROR line, or null text when the service closed the connection).
        /// </summary>
        public string Admit()
        {
            var challenge = (uint)new Random().Next();
            SendLine($"LPROTO: \"{proto}\" C=\"{Encrypt(challenge.ToString())}\"");
            var reply = reader.ReadLine();
            var prefix = $"LPROTO: \"{proto}\" C=\"";
            if (reply == null || !reply.StartsWith(prefix) || Decrypt(reply.Substring(prefix.Length).TrimEnd('"')) != (challenge + 1).ToString())
                return reply ?? "connection closed";
            SendLine($"PROTO: \"{proto}\"");

            var sessionKey = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(sessionKey);
            Send($"KEY \"{string.Concat(sessionKey.Select(b => b.ToString("X2")))}\"");
            reply = Receive();
            if (reply == null || !reply.EndsWith("KEYREPLY \"OK\""))
                return reply ?? "connection closed";
            key = sessionKey;
            return null;
        }

        /// <summary>
        /// Sends the command as the next SEQ command.
        /// </summary>
        public void Send(string command) => SendSequence(++sequence, command);

        public void SendSequence(uint number, string command) => SendLine(Encrypt($"SEQ \"{number}\" {command}"));

        /// <summary>
        /// The next line from the service, decrypted; plaintext ERROR lines as they are; null once
        /// the connection is closed (the service pings every 8 s, so 30 s of silence is a close).
        /// </summary>
        public string Receive()
        {
            string line;
            try
            {
                line = reader.ReadLine();
            }
            catch (IOException)
            {
                return null;
            }
            return line == null || line.StartsWith("ERROR") ? line : Decrypt(line);
        }

        private void SendLine(string line)
        {
            var bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// 16 random characters before the text, AES with the key, zero IV, zero padding, Base64.
        /// </summary>
        private string Encrypt(string text)
        {
            var random = new Random();
            var prefix = new string(Enumerable.Range(0, 16).Select(_ => (char)random.Next('a', 'z' + 1)).ToArray());
            var plain = Encoding.UTF8.GetBytes(prefix + text);
            using (var aes = NewAes())
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
        }

        private string Decrypt(string base64)
        {
            var cipher = Convert.FromBase64String(base64);
            using (var aes = NewAes())
            {
                var plain = aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length);
                return Encoding.UTF8.GetString(plain, 16, plain.Length - 16).TrimEnd('\0');
            }
        }

        private Aes NewAes()
        {
            var aes = Aes.Create();
            aes.Key = key;
            aes.IV = new byte[16];
            aes.Padding = PaddingMode.Zeros;
            return aes;
        }

        public void Dispose() => client.Close();

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: FirewallPeer HOST PORT SHAREDKEYHEX [--proto 1]");
                return 2;
            }
            var sharedKey = Enumerable.Range(0, args[2].Length / 2).Select(i => Convert.ToByte(args[2].Substring(i * 2, 2), 16)).ToArray();
            using (var peer = new Peer(args[0], int.Parse(args[1]), sharedKey, Array.IndexOf(args, "--proto") is int at && at >= 0 && at + 1 < args.Length ? args[at + 1][0] : '2'))
            {
                var refused = peer.Admit();
                if (refused != null)
                {
                    Console.WriteLine(refused);
                    return 1;
                }
                Console.WriteLine("Admitted");
                peer.Send("GETLIST");
                new System.Threading.Thread(() =>
                {
                    string typed;
                    while ((typed = Console.ReadLine()) != null)
                        if (typed.Trim().Length > 0)
                            peer.Send(typed.Trim().ToUpperInvariant());
                }) { IsBackground = true }.Start();
                for (var line = peer.Receive(); line != null; line = peer.Receive())
                    Console.WriteLine(line);
                Console.WriteLine("Connection closed");
                return 0;
            }
        }
    }
}
