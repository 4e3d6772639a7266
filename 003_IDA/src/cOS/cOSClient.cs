/*
 * Runs the server side of one TCP client session made of CRLF-terminated lines. The session has
 * three steps: a plaintext LPROTO/PROTO exchange built around an encrypted challenge, then an
 * encrypted authentication message that carries the session key, then encrypted messages that each
 * carry a sequence number. ReadCommand splits incoming bytes into lines. Every encrypted send is
 * AES ciphertext with a 16-character random prefix, sent as Base64. The code expects Negotiate,
 * then Authenticate, then SetKey with the returned key, then ListHasBeenSent. ListHasBeenSent
 * releases a background loop that runs queued send actions under a one-slot semaphore and sends a
 * keep-alive after 8 idle seconds. Dispose cancels a token whose callback closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IDA.Utils;
using NLog;

namespace IDA.cOS
{
	/// <summary>
	/// m_phase moves from Negotiating to Authenticating to Main. It decides which send methods may
	/// run: plaintext and unsequenced sends throw once the phase is Main.
	/// </summary>
	public class cOSClient : IDisposable
	{
		private static readonly Logger AnotarLogger = NLog.LogManager.GetLogger("IDA.cOS.cOSClient");
		/// <summary>
		/// Returns an empty string when there is no socket or reading the endpoint throws, so log
		/// messages can still use it after the socket is closed.
		/// </summary>
		public string RemoteEndPoint
		{
			get
			{
				if (m_tcpClient is null || m_tcpClient.Client is null)
					return string.Empty;

				EndPoint result;

				try
				{
					result = m_tcpClient.Client.RemoteEndPoint;
				}
				catch
				{
					return string.Empty;
				}

				return result.ToString();
			}
		}
		/// <summary>
		/// Returns IPAddress.None only when no socket exists; otherwise the endpoint is cast to
		/// IPEndPoint.
		/// </summary>
		public IPAddress RemoteEndPointAddress
		{
			get
			{
				if (m_tcpClient is null || m_tcpClient.Client is null)
					return IPAddress.None;

				return ((IPEndPoint)m_tcpClient.Client.RemoteEndPoint).Address;
			}
		}

		public uint ClientSequenceNumber
		{
			get;
			set;
		} = 0;

		/// <summary>
		/// Read by the keep-alive loop and embedded as the SEQNO value of each ping; nothing in
		/// this class sets it.
		/// </summary>
		public uint StateSequenceNumber
		{
			get;
			set;
		} = 0u;

		/// <summary>
		/// The single shutdown signal: cancelling it runs DisposeInternal and ends
		/// cancellationTask.
		/// </summary>
		private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
		/// <summary>
		/// Finishes only through cancellation, so in Task.WhenAny it wakes the loop on dispose, and
		/// awaiting it then throws OperationCanceledException.
		/// </summary>
		private readonly Task cancellationTask;
		private TcpClient m_tcpClient;
		private byte[] m_key = new byte[32]; // Initial key, overridden by the constructor
		private byte[] m_iv = new byte[16];
		/// <summary>
		/// Outgoing sequence number. It is incremented before every SendEncryptedString call and
		/// starts at a random offset.
		/// </summary>
		private uint m_lastCommandSeq;

		private enum ProtocolPhase
		{
			Negotiating,
			Authenticating,
			Main
		}

		private ProtocolPhase m_phase = ProtocolPhase.Negotiating;
		private Queue<byte[]> m_clientCommands = new Queue<byte[]>();
		/// <summary>
		/// A trailing lone CR stays here until its LF arrives in a later read.
		/// </summary>
		private byte[] m_partialCommand = new byte[0]; // Bytes after the last CRLF, kept for the next read

		/// <summary>
		/// Holds the character code of the version digit from LPROTO ('1' is 49, '2' is 50) so the
		/// reply can echo it.
		/// </summary>
		public int lproto;

		/// <summary>
		/// Actions are run first in, first out by LoopProcessQueuedOperations.
		/// </summary>
		private readonly ConcurrentQueue<Action> queuedOperations = new ConcurrentQueue<Action>();
		/// <summary>
		/// Both the producer and the loop swap this under the lock. An enqueue during the loop's
		/// wait therefore completes the very task the loop is waiting on.
		/// </summary>
		private TaskCompletionSource<object> queuedOperationsPingTask = new TaskCompletionSource<object>();
		private readonly object queuedOperationsPingTaskLockObject = new object();
		/// <summary>
		/// Holds the loop back until ListHasBeenSent is called. DisposeInternal cancels it, so the
		/// loop still ends if the list is never sent.
		/// </summary>
		private readonly TaskCompletionSource<object> listHasBeenSentTask = new TaskCompletionSource<object>();
		/// <summary>
		/// One slot, shared by the loop and by outside callers of WaitForSequentialAccessAsync, so
		/// their writes to the stream do not interleave.
		/// </summary>
		private readonly SemaphoreSlim sendMutexSemaphoreSlim;

		public cOSClient(TcpClient tcpClient, byte[] initKey)
		{
			this.m_tcpClient = tcpClient;
			Random random = new Random();
			// Random.Next(65535) returns 0 to 65534, so the first sequence number lies between
			// 156584 and 222118.
			m_lastCommandSeq = (uint)(random.Next(65535) + 156584);
			m_phase = ProtocolPhase.Negotiating;
			this.m_key = initKey;
			this.sendMutexSemaphoreSlim = new SemaphoreSlim(1, 1);
			// The callback runs when Cancel is called, so Dispose closes the socket on the thread
			// that calls it.
			cancellationTokenSource.Token.Register(DisposeInternal);
			this.cancellationTask = Task.Delay(Timeout.InfiniteTimeSpan, cancellationTokenSource.Token);

			// Fire-and-forget: the async void loop returns at its first await and keeps running in
			// the background.
			LoopProcessQueuedOperations();
		}

		/// <summary>
		/// Waits for the send semaphore and returns a handle that releases it on dispose, for use
		/// in a using block. If the token is cancelled, the wait throws and nothing is held. A
		/// release that fails because shutdown has already disposed the semaphore is only logged.
		/// </summary>
		public async Task<IDisposable> WaitForSequentialAccessAsync()
		{
			IDisposable disposable = null;
			var failed = true;

			try
			{
				await sendMutexSemaphoreSlim.WaitAsync(cancellationTokenSource.Token).ConfigureAwait(false);

				disposable = new GenericDisposable(() =>
				{
					try
					{
						sendMutexSemaphoreSlim.Release();
					}
					catch (Exception ex)
					{
						AnotarLogger.InfoException("Method: 'Task<IDisposable> WaitForSequentialAccessAsync()'. Semaphore disposed, may be legitimate due to shutdown", ex);
					}
				});

				failed = false;
			}
			finally
			{
				if (failed)
				{
					disposable?.Dispose();
				}
			}

			return disposable;
		}

		/// <summary>
		/// Example: the client sends LPROTO: "2" C="&lt;b64&gt;" followed by CRLF. The payload is
		/// decrypted with the initial key and parsed as a uint, for instance 41. The server
		/// increments it to 42 and replies with the same prefix, the encrypted 42, a quote and
		/// CRLF. Next it expects PROTO: "1" or "2". It returns true on success and throws on every
		/// failure.
		/// </summary>
		public bool Negotiate()
		{
			m_phase = ProtocolPhase.Negotiating;
			UTF8Encoding encoding = new UTF8Encoding();

			//
			// Wait for the LPROTO command
			//
			var message = ReadCommand();

			if (message == null)
				throw new Exception("Client " + m_tcpClient.Client.RemoteEndPoint.ToString() + " disconnected");

			var length = message.Length;
			var i = 0;
			// Requiring more than 15 bytes covers indexes 0 to 14, which this check and the one
			// after the version read, and it leaves a non-empty payload from index 15.
			if (length <= 15 || message[i++] != 'L' || message[i++] != 'P' || message[i++] != 'R' || message[i++] != 'O' || message[i++] != 'T' || message[i++] != 'O' || message[i++] != ':' || message[i++] != ' ' || message[i++] != '"')
			{
				SendPlaintextString("ERROR: Expected LPROTO keyword");
				throw new Exception("Expected LPROTO keyword from client");
			}

			lproto = message[i++];
			if (lproto != '1' && lproto != '2')
			{
				SendPlaintextString("ERROR: Incompatible protocol version");
				throw new Exception("Incompatible protocol version");
			}

			if (message[i++] != '"' || message[i++] != ' ' || message[i++] != 'C' || message[i++] != '=' || message[i++] != '"')
			{
				SendPlaintextString("ERROR: Expected encrypted challenge");
				throw new Exception("Expected encrypted challenge");
			}

			// The copy still ends with the closing quote and CRLF; Decrypt with removeEndQuote
			// strips those three characters.
			var msgStart = new byte[length - i];
			Array.Copy(message, i, msgStart, 0, length - i);

			//
			// Protocol IS compatible (hopefully)
			//
			var clearText = Decrypt(msgStart, true);
			if (!uint.TryParse(clearText, out var number))
			{
				SendPlaintextString("ERROR: Expected encrypted challenge");
				throw new Exception("Expected encrypted challenge");
			}
			++number;
			// Encrypted without CRLF because the reply adds the closing quote and CRLF itself.
			var encNumber = Encrypt(number.ToString(), false);
			var msgLProto = encoding.GetBytes("LPROTO: \"" + ((char)lproto).ToString() + "\" C=\"");
			var reply = new byte[msgLProto.Length + encNumber.Length + 3];
			Array.Copy(msgLProto, reply, msgLProto.Length);
			Array.Copy(encNumber, 0, reply, msgLProto.Length, encNumber.Length);
			reply[reply.Length - 3] = (byte)'"';
			reply[reply.Length - 2] = 13; //CR
			reply[reply.Length - 1] = 10; //LF
			SendBuffer(reply);

			//
			// Wait for PROTO command
			//
			message = ReadCommand();

			if (message == null)
				throw new Exception("Client " + m_tcpClient.Client.RemoteEndPoint.ToString() + " disconnected");

			length = message.Length;
			i = 0;
			if (length >= 8 && message[i++] == 'P' && message[i++] == 'R' && message[i++] == 'O' && message[i++] == 'T' && message[i++] == 'O' && message[i++] == ':' && message[i++] == ' ' && message[i++] == '"')
			{
				var protoVersion = message[i++];
				if (protoVersion != '1' && protoVersion != '2')
				{
					SendPlaintextString("ERROR: Incompatible protocol version");
					throw new Exception("Incompatible protocol version");
				}
			}
			else
			{
				i = 0;
				// A client error line becomes the exception text; Trim drops the trailing CRLF.
				if (length >= 7 && message[i++] == 'E' && message[i++] == 'R' && message[i++] == 'R' && message[i++] == 'O' && message[i++] == 'R' && message[i++] == ':')
				{
					//
					// Client reported a error, throw an exception with that error
					//
					var data = new byte[length - i];
					Array.Copy(message, i, data, 0, length - i);
					var errorText = encoding.GetString(data, 0, data.Length);
					throw new Exception(errorText.Trim());
				}

				SendPlaintextString("ERROR: Expected PROTO keyword");
				throw new Exception("Expected PROTO keyword from client");
			}

			return true;
		}

		/// <summary>
		/// The whole line is Base64 ciphertext under the initial key, ending in CRLF only. Its
		/// clear text should be SEQ "&lt;digits&gt;" KEY "&lt;64 hex chars&gt;", possibly followed
		/// by zero padding. The reply KEYREPLY "OK" is still encrypted with the initial key,
		/// because SetKey is called only afterwards, with the 32-byte key this method returns.
		/// </summary>
		public byte[] Authenticate()
		{
			m_phase = ProtocolPhase.Authenticating;
			var message = ReadCommand();
			if (message == null)
				throw new Exception("Client " + m_tcpClient.Client.RemoteEndPoint.ToString() + " disconnected");

			var length = message.Length;
			var encoding = new UTF8Encoding();
			var data = new byte[length];
			Array.Copy(message, data, length);
			var clearData = DecryptBytesFromBytes(data, false);
			int i = 0;
			if (clearData == null || clearData[i++] != 'S' || clearData[i++] != 'E' || clearData[i++] != 'Q' || clearData[i++] != ' ' || clearData[i++] != '"')
			{
				SendEncryptedString("ERROR: Expected a client sequence number");
				throw new Exception("Expected a client sequence number");
			}

			var seqString = string.Empty;
			// Collects digits up to the first non-digit. For SEQ "12345" the result is "12345",
			// and i stops at the closing quote, index 10.
			while (i < clearData.Length)
			{
				if (clearData[i] < '0' || clearData[i] > '9')
					break;
				seqString += ((char)clearData[i]).ToString();
				i++;
			}

			// When no digits were found, seqString is empty and the parse fails.
			if (!uint.TryParse(seqString, out var clientSeqNumber))
			{
				SendEncryptedString("ERROR: Expected a client sequence number");
				throw new Exception("Expected a client sequence number");
			}

			// The parsed client number is only logged; it is not stored in ClientSequenceNumber.
			AnotarLogger.Debug("Method: 'Byte[] Authenticate()'. Client SEQ: {0}", clientSeqNumber.ToString());
			//Now the AUTH command KEY should be sent by the client
			if (clearData.Length < 7 + 32 + i || clearData[i++] != '"' || clearData[i++] != ' ' || clearData[i++] != 'K' || clearData[i++] != 'E' || clearData[i++] != 'Y' || clearData[i++] != ' ' || clearData[i++] != '"')
			{
				SendEncryptedString("ERROR: Expected KEY keyword");
				throw new Exception("Expected KEY keyword from client");
			}

			//A key has been sent, decode it
			var zeroPadCount = 0;
			// Counts trailing zero bytes, which come from zero padding of the last AES block, so
			// the closing quote can be found before them.
			for (int k = clearData.Length - 1; k > 0; k--)
			{
				if (clearData[k] != 0)
					break;
				zeroPadCount++;
			}

			// Example: SEQ "12345" KEY " puts i at 17, and the key occupies 17 to 80 with its
			// quote at 81, so the text is 82 bytes. With the 16-byte prefix, 98 bytes pad to 112.
			// Dropping the prefix leaves 96 clear bytes with 14 zeros, and 96-17-14-1 = 64 passes.
			if ((clearData.Length - i - zeroPadCount - 1) < 64)
			{
				SendEncryptedString("ERROR: KEY length invalid");
				throw new Exception("KEY length invalid");
			}

			// A missing closing quote is only logged; the key is still accepted.
			if (clearData[clearData.Length - zeroPadCount - 1] != '"')
			{
				AnotarLogger.Warn("Method: 'Byte[] Authenticate()'. Last byte (before all padding zeroes) should be 34 (\") NOT: {0}", clearData[clearData.Length - zeroPadCount - 1].ToString());
			}

			// Only the first 64 characters are used, and any extra characters are ignored.
			var keyBytes = new byte[64];
			Array.Copy(clearData, i, keyBytes, 0, keyBytes.Length);
			var hexKey = encoding.GetString(keyBytes);

			var key = ConvertHexStringToByteArray(hexKey);

			SendEncryptedString("KEYREPLY \"OK\"");
			return key;
		}

		/// <summary>
		/// Convert a hex string to a .NET Byte[] array.
		/// </summary>
		/// <param name="hexString">The string to convert.</param>
		/// <returns>Resulting byte array.</returns>
		private static byte[] ConvertHexStringToByteArray(string hexString)
		{
			// An odd length is rejected; a non-hex pair makes byte.Parse throw FormatException. 64
			// characters give 32 bytes.
			if (hexString.Length % 2 != 0)
				throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "The hex key cannot have an odd number of digits: {0}", hexString));

			var hexAsBytes = new byte[hexString.Length / 2];
			for (var index = 0; index < hexAsBytes.Length; index++)
			{
				var byteValue = hexString.Substring(index * 2, 2);
				hexAsBytes[index] = byte.Parse(byteValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			}

			return hexAsBytes;
		}

		/// <summary>
		/// Returns the next line including its CRLF and reads the socket only when the queue is
		/// empty, so one read can queue several lines for later calls. It returns null when the
		/// peer ends the stream; an unterminated remainder is then not returned.
		/// </summary>
		public byte[] ReadCommand()
		{
			while (m_clientCommands.Count == 0)
			{
				// The buffer holds the carried-over partial bytes followed by room for up to 40
				// KiB of new data.
				var message = new byte[m_partialCommand.Length + 40 * 1024];
				Array.Copy(m_partialCommand, message, m_partialCommand.Length);
				var stream = m_tcpClient.GetStream();
				var nRead = stream.Read(message, m_partialCommand.Length, 40 * 1024);
				if (nRead == 0)
					return null;
				var nBytes = m_partialCommand.Length + nRead;

				int nStart = 0;
				int nCurrent = 0;
				while (nCurrent < nBytes)
				{
					if (message[nCurrent] == '\r')
					{
						nCurrent++;
						// nStart still points at the line start, so the whole line, CR included,
						// is carried over and scanned again after the next read.
						if (nCurrent == nBytes)
							break; // LF may come with the next read
						// A CR not followed by LF does not end the line: both bytes are passed
						// over and the scan goes on.
						if (message[nCurrent] != '\n')
						{
							nCurrent++;
							continue;
						}
						// Copies from nStart through the LF. For example, nStart 0 with the LF at
						// 5 gives six bytes, ABCD plus CR and LF.
						var nData = new byte[nCurrent - nStart + 1];
						Array.Copy(message, nStart, nData, 0, nData.Length);
						m_clientCommands.Enqueue(nData);
						if (AnotarLogger.IsTraceEnabled)
						{
							if (nStart > 0)
								AnotarLogger.Trace("Method: 'Byte[] ReadCommand()'. message[nStart-1]: {0}, message[nStart]: {1}", new byte[] { message[nStart - 1], message[nStart] });
							else
								AnotarLogger.Trace("Method: 'Byte[] ReadCommand()'. message[nStart]: {0}", message[nStart]);
							var encoding = new UTF8Encoding();
							AnotarLogger.Trace("Method: 'Byte[] ReadCommand()'. Added command to queue: {0}", encoding.GetString(nData));
						}
						nCurrent++;
						nStart = nCurrent;
					}
					else
						nCurrent++;
				}
				// Whatever follows the last complete line is kept for the next pass.
				m_partialCommand = new byte[nBytes - nStart];
				Array.Copy(message, nStart, m_partialCommand, 0, m_partialCommand.Length);
			}

			return m_clientCommands.Dequeue();
		}

		public void Close()
		{
			Dispose();
		}

		/// <summary>
		/// Switches to Main, so only SendEncryptedString can send from then on. A second call
		/// throws.
		/// </summary>
		public void SetKey(byte[] key)
		{
			if (m_phase == ProtocolPhase.Main)
				throw new Exception("Key has already been negotiated");
			m_key = key;
			m_phase = ProtocolPhase.Main;
		}

		/// <summary>
		/// Prefixes the text with SEQ "&lt;n&gt;", encrypts it with the current key and writes it
		/// as Base64 plus CRLF. The loop calls this while holding the send semaphore.
		/// </summary>
		public void SendEncryptedString(string message)
		{
			AnotarLogger.Trace("Method: 'Void SendEncryptedString(String)'. " + message);

			m_lastCommandSeq++;

			// A value of 0 after incrementing is skipped, so sending goes on with 1.
			if (m_lastCommandSeq == 0)
				m_lastCommandSeq++;

			var strSeq = this.m_lastCommandSeq.ToString();
			var strPlusSeq = "SEQ \"" + strSeq + "\" " + message;

			AnotarLogger.Trace("Method: 'Void SendEncryptedString(String)'. " + strPlusSeq);

			var stream = m_tcpClient.GetStream();
			var nMessage = Encrypt(strPlusSeq, true);
			stream.Write(nMessage, 0, nMessage.Length);
			stream.Flush();
		}

		internal void SendPlaintextString(String message)
		{
			AnotarLogger.Trace("Method: 'Void SendPlaintextString(String)'. Sending message to client: {0}", message);

			// Plaintext is allowed only before SetKey.
			if (m_phase == ProtocolPhase.Main)
				throw new Exception("Plaintext message can only be sent while negotiating with client");

			message += "\r\n";
			var encoding = new UTF8Encoding();
			var stream = m_tcpClient.GetStream();
			var nMessage = encoding.GetBytes(message);
			stream.Write(nMessage, 0, nMessage.Length);
			stream.Flush();
		}

		/// <summary>
		/// Writes the bytes unchanged; the caller supplies the closing quote and CRLF, as Negotiate
		/// does.
		/// </summary>
		internal void SendBuffer(byte[] buffer)
		{
			if (m_phase == ProtocolPhase.Main)
				throw new Exception("Messages to client must contain a sequence number, use SendEncryptedString instead");

			var stream = m_tcpClient.GetStream();
			stream.Write(buffer, 0, buffer.Length);
			stream.Flush();
		}

		/// <summary>
		/// Prepends 16 random characters, which DecryptBytesFromBytes drops as 16 bytes. Zero
		/// padding rounds up to whole blocks: 16 characters plus "42" is 18 bytes, which gives 32
		/// bytes of ciphertext and 44 Base64 characters.
		/// </summary>
		public byte[] Encrypt(string plainText, bool addTrailingCRLF)
		{
			if (plainText is null || plainText.Length <= 0)
				throw new ArgumentNullException(nameof(plainText));
			if (m_key is null || m_key.Length <= 0)
				throw new Exception("No cipher key specified");
			if (m_iv is null || m_iv.Length <= 0)
				throw new Exception("No Initialization Vector specified");

			plainText = CryptoUtils.RandomText(16) + plainText;

			MemoryStream msEncrypt = null;
			var aesAlg = default(RijndaelManaged);
			try
			{
				aesAlg = new RijndaelManaged();
				aesAlg.Key = m_key;
				aesAlg.IV = m_iv;
				aesAlg.Padding = PaddingMode.Zeros;

				// Create an encryptor to perform the stream transform.
				var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

				// Create the streams used for encryption.
				msEncrypt = new System.IO.MemoryStream();
				// Disposing the writer and the CryptoStream flushes the final block; ToArray still
				// works on the closed MemoryStream.
				using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
				{
					using (var swEncrypt = new StreamWriter(csEncrypt))
					{
						//Write all data to the stream.
						swEncrypt.Write(plainText);
					}
				}
			}
			finally
			{
				if (aesAlg != null)
					aesAlg.Clear();
			}

			var encoding = new UTF8Encoding();
			var cipherArray = msEncrypt.ToArray();
			string base64Converted;
			if (addTrailingCRLF)
				base64Converted = Convert.ToBase64String(cipherArray) + "\r\n";
			else
				base64Converted = Convert.ToBase64String(cipherArray);

			return encoding.GetBytes(base64Converted);
		}

		/// <summary>
		/// Strips either the closing quote plus CRLF (3 characters) or CRLF alone (2), decodes the
		/// Base64 and decrypts with zero padding. Trailing zero bytes therefore stay in the output,
		/// and Authenticate counts them. The 16-byte random prefix is removed; 16 bytes or fewer
		/// throws.
		/// </summary>
		public byte[] DecryptBytesFromBytes(byte[] cipherText, bool removeEndQuote)
		{
			if (cipherText is null || cipherText.Length <= 0)
				throw new ArgumentNullException(nameof(cipherText));
			if (m_key is null || m_key.Length <= 0)
				throw new Exception("No cipher key specified");
			if (m_iv is null || m_iv.Length <= 0)
				throw new Exception("No Initialization Vector specified");

			//First convert to text and remove client \" and \r\n
			var encoding = new UTF8Encoding();
			var base64Text = encoding.GetString(cipherText);
			if (removeEndQuote)
				base64Text = base64Text.Remove(base64Text.Length - 3);
			else
				base64Text = base64Text.Remove(base64Text.Length - 2);

			//The incoming cipherText has been Base64 encoded, convert to memory stream
			var cipherTextConverted = Convert.FromBase64String(base64Text);

			// Declare the RijndaelManaged object
			// used to decrypt the data.
			var aesAlg = default(RijndaelManaged);

			byte[] clearBytes = null;

			try
			{
				// Create a RijndaelManaged object
				// with the specified key and IV.
				aesAlg = new RijndaelManaged();
				aesAlg.Key = m_key;
				aesAlg.IV = m_iv;
				aesAlg.Padding = PaddingMode.Zeros;

				// Create a decryptor to perform the stream transform.
				var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

				// Create the streams used for decryption.
				using (var msDecrypt = new MemoryStream(cipherTextConverted))
				{
					// The decryptor writes the clear bytes back into the array behind msDecrypt
					// from position 0. Zero padding keeps the output as long as the input.
					using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Write))
					{
						csDecrypt.Write(cipherTextConverted, 0, cipherTextConverted.Length);
						csDecrypt.Close();
					}
					clearBytes = msDecrypt.ToArray();
				}
			}
			finally
			{
				// Clear the RijndaelManaged object.
				if (aesAlg != null)
					aesAlg.Clear();
			}

			//
			// Remove the 16 byte random prefix we generated while encrypting the string
			//
			if (clearBytes.Length <= 16)
				throw new Exception("Length of clear data too short");

			var toReturn = new byte[clearBytes.Length - 16];
			Array.Copy(clearBytes, 16, toReturn, 0, toReturn.Length);

			// Return the decrypted bytes from the decrypting stream.
			return toReturn;

		}

		/// <summary>
		/// Any zero padding shows up as trailing '\0' characters in the string.
		/// </summary>
		public string Decrypt(byte[] cipherText, bool removeEndQuote)
		{
			var clearBytes = DecryptBytesFromBytes(cipherText, removeEndQuote);
			var encoding = new UTF8Encoding();

			return encoding.GetString(clearBytes);
		}

		/// <summary>
		/// Swaps in a fresh completion source under the lock and completes the old one outside it,
		/// which wakes the loop if it is waiting.
		/// </summary>
		public void QueueSendOperation(Action action)
		{
			queuedOperations.Enqueue(action);

			TaskCompletionSource<object> taskCompletionSource;
			lock (queuedOperationsPingTaskLockObject)
			{
				taskCompletionSource = queuedOperationsPingTask;
				queuedOperationsPingTask = new TaskCompletionSource<object>();
			}

			taskCompletionSource.TrySetResult(null);
		}

		/// <summary>
		/// Starts the processing loop; calling it again has no effect.
		/// </summary>
		public void ListHasBeenSent()
		{
			listHasBeenSentTask.TrySetResult(null);
		}

		private void DisposeInternal()
		{
			// Cancelling this task makes the loop's first await throw, so the loop ends even if it
			// never started its work.
			listHasBeenSentTask.TrySetCanceled(cancellationTokenSource.Token);

			try
			{
				m_tcpClient.Close();
			}
			catch (Exception ex)
			{
				AnotarLogger.WarnException("Method: 'Void DisposeInternal()'. Error while closing TCP/IP socket", ex);
			}

			try
			{
				sendMutexSemaphoreSlim.Dispose();
			}
			catch (Exception ex)
			{
				AnotarLogger.ErrorException("Method: 'Void DisposeInternal()'. Unhandled exception while disposing semaphore", ex);
			}
		}

		public void Dispose()
		{
			cancellationTokenSource.Cancel();
		}

		/// <summary>
		/// This is async void, so both catch blocks are the only place its errors are handled, and
		/// each of them disposes the client.
		/// </summary>
		private async void LoopProcessQueuedOperations()
		{
			try
			{
				await listHasBeenSentTask.Task.ConfigureAwait(false);

				Task queuedTask = Task.CompletedTask;

				for (; ; )
				{
					// A fresh 8-second delay is created every pass, so a ping goes out only after
					// 8 seconds without any wake-up.
					var noopTask = Task.Delay(TimeSpan.FromSeconds(8));

					//
					// Wait until some queued operation happens, the client is cancelled or the ping interval elapses
					//
					var completingTask = await Task.WhenAny(queuedTask, cancellationTask, noopTask).ConfigureAwait(false);
					// When cancellationTask won, awaiting it throws OperationCanceledException,
					// which ends the loop through the catch below.
					await completingTask.ConfigureAwait(false);

					//
					// Task that allows for a operation to be queued while waiting in the Task.WhenAny clause
					//
					lock (queuedOperationsPingTaskLockObject)
					{
						queuedOperationsPingTask = new TaskCompletionSource<object>();
						queuedTask = queuedOperationsPingTask.Task;
					}

					// Queued work is checked first, so it runs even when the ping delay elapsed at
					// the same time.
					if (queuedOperations.TryPeek(out _))
					{
						//
						// Start executing queued actions
						//
						using (await WaitForSequentialAccessAsync().ConfigureAwait(false))
						{
							while (queuedOperations.TryDequeue(out var dequeuedOperation))
							{
								// Actions run one after another on the thread pool while the loop
								// holds the semaphore, which keeps their sends in order.
								await Task.Run(() => dequeuedOperation(), cancellationTokenSource.Token).ConfigureAwait(false);
							}
						}
					}
					else if (completingTask == noopTask)
					{
						//
						// Send a special 'ping' message to the core so that the connection does not time out
						//
						using (await WaitForSequentialAccessAsync().ConfigureAwait(false))
						{
							await Task.Run(() =>
							{
								// SendEncryptedString adds its own SEQ prefix before this NOTIFY
								// text. A failed ping is only logged, and the loop carries on.
								var strSeq = StateSequenceNumber.ToString(CultureInfo.InvariantCulture);
								var strPlusSeq = "NOTIFY SEQNO \"" + strSeq + "\" LOGIN IDA_PING_ECHO";

								try
								{
									SendEncryptedString(strPlusSeq);
								}
								catch (Exception ex)
								{
									AnotarLogger.WarnException("Method: 'Void LoopProcessQueuedOperations()'. Error while sending message to core: " + RemoteEndPoint, ex);
								}
							}, cancellationTokenSource.Token).ConfigureAwait(false);
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
				Dispose();
			}
			catch (Exception ex)
			{
				AnotarLogger.ErrorException("Method: 'Void LoopProcessQueuedOperations()'. Unhandled exception thrown in main processing loop for core: " + RemoteEndPoint, ex);
				Dispose();
			}
		}
	}
}
