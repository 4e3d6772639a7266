/*
 * Produces random alphanumeric strings from the cryptographic random number generator. It uses
 * rejection sampling: byte values of 62 or more are skipped, so each of the 62 characters is
 * equally likely.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IDA.Utils
{
    public static class CryptoUtils
    {
        /// <summary>
        /// A length of zero or less returns an empty string, because the loop never runs.
        /// </summary>
        public static string RandomText(int characters)
        {
            char[] chars = Iterator('a', 'z')
                .Concat(Iterator('A', 'Z'))
                .Concat(Iterator('0', '9'))
                .ToArray();

            using (var rnd = RandomNumberGenerator.Create())
            {
                // 1024 is multiple of many numbers, if you need even distribution,
                // then you can require number to evenly divide it in order to 
                // avoid the reminder.
                byte[] buffer = new byte[1024];
                var text = new StringBuilder();
                // Starting at the buffer's length forces a refill on the first pass. The index
                // resets each time all 1024 bytes are used.
                int i = buffer.Length;

                while (text.Length < characters)
                {
                    if (i >= buffer.Length)
                    {
                        i = 0;
                        rnd.GetBytes(buffer);
                    }

                    byte value = buffer[i];
                    // Only bytes 0 to 61 become characters, and the rest are discarded. On average
                    // about a quarter of the bytes are kept.
                    if (value < chars.Length)
                    {
                        text.Append(chars[value]);
                    }

                    ++i;
                }

                return text.ToString();
            }
        }

        /// <summary>
        /// Both ends are included, so 'a' to 'z' gives 26 characters and the three ranges give 26 +
        /// 26 + 10 = 62.
        /// </summary>
        internal static IEnumerable<char> Iterator(char from, char to)
        {
            for (char cx = from; cx <= to; cx++)
                yield return cx;
        }
    }
}
