/*
 * Supplies stage values and event data for firmware-update progress, and converts between strings
 * and single-byte codes for a display character set. ASCII characters map to their own byte, and
 * ten listed non-ASCII characters map to fixed byte values through ExtendedAsciiMap, which is used
 * in both directions.
 */
using System;
using System.Linq;
using System.Text;

namespace SyreLix
{
    public enum FirmwareProgress
    {
        None,
        Loading,
        Programming,
        Reconnecting,
        Complete,
        Error
    }

    /// <summary>
    /// Carries a status text and its stage, both set once by the constructor.
    /// </summary>
    public class FirmwareProgressEventArgs : EventArgs
    {
        public string Status { get; private set; }
        public FirmwareProgress Progress { get; private set; }
        public FirmwareProgressEventArgs(string status, FirmwareProgress progress)
        {
            this.Status = status;
            this.Progress = progress;
        }
    }

    public struct ExtendedASCII
    {
        public byte Data { get; }
        public char Character { get; }

        public ExtendedASCII(char character, byte data)
        {
            Data = data;
            Character = character;
        }
    }

    public class ED4ExtendedASCII
    {
        /// <summary>
        /// No entry has byte 0 or char 0, which the lookups below treat as not found.
        /// </summary>
        private static ExtendedASCII[] ExtendedAsciiMap = new ExtendedASCII[]
        {
            new ExtendedASCII('³',  179),
            new ExtendedASCII('Δ',  196),
            new ExtendedASCII('π',  227),
            new ExtendedASCII('σ',  229),
            new ExtendedASCII('µ',  230),
            new ExtendedASCII('Φ',  232),
            new ExtendedASCII('Ω',  234),
            new ExtendedASCII('°',  248),
            new ExtendedASCII('√',  251),
            new ExtendedASCII('²',  253)
        };

        public static byte[] GetBytes(string s)
        {
            return ED4ExtendedASCII.GetBytes(new StringBuilder(s));
        }

        /// <summary>
        /// Encodes one character at a time, so each char yields one byte and the result is as long
        /// as the string. A non-ASCII character missing from the map throws.
        /// </summary>
        public static byte[] GetBytes(StringBuilder stringBuilder)
        {
            int len = stringBuilder.Length;
            byte b = 0x00;
            byte[] result = new byte[len];
            byte[] asciiEncodingResult = new byte[1];
            string tmpStr = stringBuilder.ToString();

            for (int i = 0; i < len; i++)
            {
                Encoding.ASCII.GetBytes(tmpStr, i, 1, asciiEncodingResult, 0);

                // Encoding.ASCII turns any character outside ASCII into 0x3F, so 0x3F for a
                // character other than '?' marks one to look up; 'Ω' becomes 234.
                if (asciiEncodingResult[0] == 0x3F && stringBuilder[i] != '?')
                {
                    if (ED4ExtendedASCII.GetExtendedByte(stringBuilder[i], ref b))
                    {
                        result[i] = b;
                    }
                    else
                    {
                        throw new Exception(
                            string.Format("{0} symbol is not supported!",
                                          stringBuilder[i]));
                    }
                }
                else
                {
                    result[i] = asciiEncodingResult[0];
                }
            }

            return result;
        }

        private static bool GetExtendedByte(char c, ref byte b)
        {
            b = (from ascii in ED4ExtendedASCII.ExtendedAsciiMap
                 where ascii.Character == c
                 select ascii.Data).FirstOrDefault();

            return (b != 0);
        }

        /// <summary>
        /// Decodes byte by byte, and null or empty input gives an empty string. Bytes above 0x7F
        /// decode to "?" and are looked up in the map, so 248 gives '°'; unmapped bytes are
        /// dropped, and the result can be shorter than the input.
        /// </summary>
        public static string GetString(byte[] bytes)
        {
            int len = (bytes == null ? 0 : bytes.Length);
            StringBuilder result = new StringBuilder(len);
            string tmp = string.Empty;
            char c = (char)0x00;

            for (int i = 0; i < len; i++)
            {
                tmp = Encoding.ASCII.GetString(bytes, i, 1);
                if (tmp == "?" && bytes[i] != 0x3F)
                {
                    if (ED4ExtendedASCII.GetExtendedChar(bytes[i], ref c))
                    {
                        result.Append(c);
                    }
                }
                else
                {
                    result.Append(tmp);
                }
            }
            return result.ToString();
        }

        private static bool GetExtendedChar(byte b, ref char c)
        {
            c = (from ascii in ED4ExtendedASCII.ExtendedAsciiMap
                 where ascii.Data == b
                 select ascii.Character).FirstOrDefault();

            return (c != (char)0);
        }
    }
}
