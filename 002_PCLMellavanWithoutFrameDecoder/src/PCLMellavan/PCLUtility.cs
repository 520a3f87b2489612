using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;

namespace PCLMellavan
{
    public class PCLUtility
    {

        /// <summary>
        /// Any earlier log is replaced by a fresh one that starts with the header.
        /// </summary>
        public static void     StartLogging(String sHeader)
        {
            PCLUtility.bLogging = true;
            PCLUtility.sLog = new StringBuilder("Debugging Log.");
            PCLUtility.sLog.Append(Environment.NewLine +  sHeader + Environment.NewLine);
        }

        public static void StopLogging()
        {
            PCLUtility.bLogging = false;
        }

        public static void AddLog(String sNewEntry)
        {
            lock (PCLUtility.oLogLock)
            {
                if (PCLUtility.bLogging)
                {
                    // The log is trimmed to its last 150000 chars before the append, so it can
                    // exceed that by one entry.
                    if (PCLUtility.sLog.Length > 150000)
                    {
                        PCLUtility.sLog.Remove(0, PCLUtility.sLog.Length - 150000);
                    }
                    // The timestamp uses the current culture's date format.
                    PCLUtility.sLog.AppendLine(DateTime.Now.ToString() + ":" + Environment.NewLine + sNewEntry + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Incldue 
        /// 1. The name of the function within this class with the exception
        /// 2. The inner exception
        /// </summary>
        /// <param name="ex"></param>
        public static void AddLogEx(Exception ex)
        {
            if (PCLUtility.bLogging)
            {
                // Errors while logging, including a null ex, are swallowed so that logging never
                // throws to the caller.
                try
                {
                    lock (PCLUtility.oLogLock)
                    {
                        PCLUtility.sLog.AppendLine(ex.Message);
                        PCLUtility.sLog.AppendLine(RetrieveStackTrace(ex));
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Stack traces are joined with the outermost exception first, then each inner exception in
        /// turn.
        /// </summary>
        public static String RetrieveStackTrace(Exception ex = null)
        {
            String sResult = String.Empty;
            try
            {
                if (ex == null)
                {
                    sResult = "Exception is null";
                }
                else
                {
                    sResult = ex.StackTrace;
                    if (ex.InnerException != null)
                    {
                        sResult = sResult + Environment.NewLine + RetrieveStackTrace(ex.InnerException);
                    }
                }
            }
            catch (Exception ex4Stack)
            {
                
            }
            return (sResult);
        }

        /// <summary>
        /// Determine whether a string is a pure ASCII string
        /// </summary>
        /// <param name="sText"></param>
        /// <returns></returns>
        public static Boolean IsASCII(String sText)
        {
            bool bIsAscii = true;
            // An empty string counts as ASCII.
            foreach (char ch in sText)
            {
                if (ch > 127)
                {
                    bIsAscii = false;
                    break;
                }
            }
            return (bIsAscii);
        }

        public static String sIPCENTCOMURLBase = "https://www.videoportal.example";

        public static String sAppName = "N/A";
        public static String sAppVersion = "0.0.0.0";
        public static String sAdFreeLicenseStatusKey = "N/A";
        public static String sPartnerKeyKey = "sPartnerKeyKey";
        public static String sLanguageCodeKey = "sLanguageCodeKey";

        /// <summary>
        /// Obsolete! Avoid using this!
        /// 
        /// Get the n bits from a byte, counting from right
        /// iStart is zero-based
        /// </summary>
        /// <param name="b"></param>
        /// <param name="iStart"></param>
        /// <param name="iCount"></param>
        /// <returns></returns>
        public static byte GetBits(byte b, UInt16 usStart, UInt16 usCount)
        {
            // BitArray index 0 is the least significant bit. Bits are taken from usStart downward,
            // so usCount must not exceed usStart + 1. With b = 0b10110000, usStart 7 and usCount
            // 3, bits 7, 6 and 5 give 0b101 = 5.
            BitArray bits = new BitArray(new byte[] { b });
            BitArray bitsTarget = new BitArray(usCount);
            for (UInt16 i = 0; i < usCount; i++)
            {
                bitsTarget[usCount - 1 - i] = bits[usStart - i];
            }
            byte bRet = 0;
            for (int i = 0; i < bitsTarget.Length; i++)
            {
                if (bitsTarget[i] == true)
                {
                    bRet |= (byte)(0x01 << i);
                }
            }
            return (bRet);
        }

        /// <summary>
        /// Get the n bits from a byte, counting from LEFT
        /// Deprecated!
        /// </summary>
        /// <param name="b"></param>
        /// <param name="iStart"></param>
        /// <param name="iCount"></param>
        /// <returns></returns>
        public static byte GetBigEndianBits(byte b, UInt16 usStart, UInt16 usCount)
        {
            // The shift happens in int, and the byte cast drops the bits pushed past the top. With
            // b = 0b10110000, usStart 1 and usCount 3, the result is 0b01100000 >> 5 = 3.
            return ((byte)(((byte)(b << usStart)) >> (8 - usCount)));
        }

        public static UInt32 ReadData(StreamQueue sq, ref UInt32 uiHeaderLength, byte bytePacketLengthType)
        {
            UInt32 uiLength = 0;
            // Type 3 reads four bytes. Any other type returns 0 and leaves uiHeaderLength
            // unchanged.
            switch (bytePacketLengthType)
            {
                case 1:
                    uiLength = sq.DequeueByte();
                    uiHeaderLength += 1;
                    break;
                case 2:
                    uiLength = sq.DequeueUInt16();
                    uiHeaderLength += 2;
                    break;
                case 3:
                    uiLength = sq.DequeueUInt32();
                    uiHeaderLength += 4;
                    break;
                default:  // there should not be another choice
                    break;
            }
            return (uiLength);
        }

        //
        // Convert a 4-byte-per-char Hex String to an little endian English String 
        // 
        public static String ToLittleEndianString(String bigEndianString)
        {
            if (bigEndianString == null)
            {
                return ("");  // never expected
            }
            else
            {
                char[] acContent = bigEndianString.ToCharArray();   // i.e. 6d64000000000100
                int iChars = acContent.Length;
                if (iChars % 2 != 0) // never expected
                {
                    return ("");
                }
                // Two-char pairs are swapped from both ends toward the middle, so "0a0b0c" becomes
                // "0c0b0a". A middle pair swaps with itself.
                for (int i = 0; i < iChars / 2; i += 2)
                {
                    char cFrontHigh = acContent[i];
                    char cFrontLow = acContent[i + 1];
                    char cBackHigh = acContent[iChars - 2 - i];
                    char cBackLow = acContent[iChars - 1 - i];
                    acContent[iChars - 2 - i] = cFrontHigh;
                    acContent[iChars - 1 - i] = cFrontLow;
                    acContent[i] = cBackHigh;
                    acContent[i + 1] = cBackLow;
                }
                return (new String(acContent));
            }
        }

        /// <summary>
        /// Get byte in the big Endian order
        /// </summary>
        /// <param name="ui"></param>
        /// <returns></returns>
        public static byte[] GetByteArrayBigEndian(UInt32 ui)
        {
            // The most significant byte always comes first, whatever the machine order, so 1 gives
            // 00 00 00 01.
            byte[] abData = BitConverter.GetBytes(ui);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(abData);
            }
            return (abData);
        }

        public static byte[] StringToByteArray(string sHEX)
        {
            // Each two hex digits make one byte, so "0A1b" gives 0x0A, 0x1B. An odd length makes
            // the last Substring throw.
            return Enumerable.Range(0, sHEX.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(sHEX.Substring(x, 2), 16))
                             .ToArray();
        }

        public static UInt32 ToUIntBigEndian(Byte[] ba, Int32 iIndex)
        {
            // Skip/Take copies the bytes, so the reverse never touches the caller's array. Fewer
            // than four bytes after iIndex makes ToUInt32 throw.
            ba = ba.Skip(iIndex).Take(4).ToArray();
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(ba);
            }
            return (BitConverter.ToUInt32(ba, 0));
        }

        public static byte[] GetByteArrayBigEndian(Int32 i)
        {
            byte[] abData = BitConverter.GetBytes(i);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(abData);
            }
            return (abData);
        }
        /// <summary>
        /// Get a parameter value embeded within a string source
        /// Example 
        /// sSource is "; terminaltype=OnlyHD; speed=333"
        /// sParameterName is speed
        /// The function will return 333
        /// </summary>
        /// <param name="sSource"></param>
        /// <param name="sParameterName">The parameter name shall not  contain regular expression sensitive characters</param>
        /// <returns></returns>
        public static String getParamValue(String sSource, String sParameterName)
        {
            String sRet = string.Empty;
            //
            // Use regular expressions to find the desired value.
            // \s: whitespace chracter
            // *? means zero or more, reluctantly, expands as necessary
            // +? means one or more, reluctantly, expands as necessary
            // (\s*?=\s*?"(?<param>.*?)"|\s*?=\s*?(?<param>.+?)(\s|$|,)) parameter with double quote or no quope
            // (?<x>regex) named group
            // 
            Match match = Regex.Match(sSource, "(?<![\\w-])" + sParameterName + "\\s*=\\s*(?:\"(?<param>[^\"]*)\"|(?<param>[^;,\\s]+))");
            if (match.Success)
            {
                sRet = match.Groups["param"].Captures[0].Value;
            }
            return (sRet);
        }

        /// <summary>
        /// Find the last location from listSource that mathes the byte array aTarget
        /// </summary>
        /// <param name="listSource"></param>
        /// <param name="aTarget"></param>
        /// <returns>-1 if no match has been found. Otherwise the beginning position where listSource first matches the start part of aTarget</returns>
        internal static int listLastIndexOf(List<byte> listSource, byte[] aTarget)
        {
            int iRet = -1;
            if (listSource.Count >= aTarget.Length)
            {
                // The scan runs backward from the last possible start and needs a full match of
                // aTarget. An empty aTarget returns listSource.Count.
                for (int i = listSource.Count - aTarget.Length; i >= 0; i--)
                {
                    bool bMatch = true;
                    for (int j = 0; j < aTarget.Length; j++)
                    {
                        if (listSource[i + j] != aTarget[j])
                        {
                            bMatch = false;
                            break;
                        }
                    }
                    if (bMatch)
                    {
                        iRet = i;
                        break;
                    }
                }
            }
            return (iRet);
        }

        /// <summary>
        /// Check if an IP address is a private IP address using a regular expression
        /// snippet: http://stackoverflow.com/questions/31785247/problems-with-a-select-case-statement-testing-an-ip-address-is-private-or-not
        /// </summary>
        /// <param name="sIPAddress"></param>
        /// <returns></returns>
        public static Boolean IsIPPrivate(string sIPAddress)
        {
            bool bIsPrivate = false;
            try
            {
                try
                {
                    // In case someone put a URL as the IP address
                    sIPAddress = new Uri(sIPAddress).Host;
                }
                catch (Exception) { }
                // Everything from the first colon on is dropped, which removes a port.
                if (sIPAddress.Contains(":"))
                {
                    sIPAddress = sIPAddress.Substring(0, sIPAddress.IndexOf(":"));
                }
                // Remove all the red word
                sIPAddress = sIPAddress.Trim();
                // In case someone put an URL in
                if (!Regex.IsMatch(sIPAddress, "^(?:[0-9]{1,3}\\.){3}[0-9]{1,3}$"))
                {
                    sIPAddress = new Uri(sIPAddress).Host;
                }
                String[] asSplits = sIPAddress.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                int[] aiSplits = new int[] { 
                        int.Parse(asSplits[0]), int.Parse(asSplits[1]), int.Parse(asSplits[2]), int.Parse(asSplits[3]) };
                if ((aiSplits[0] == 10) ||
                    (aiSplits[0] == 192 && aiSplits[1] == 168) ||
                    (aiSplits[0] == 172 && (aiSplits[1] >= 16 && aiSplits[1] <= 31)))
                {
                    bIsPrivate = true;
                }
                else
                {
                    bIsPrivate = false;
                }
            }
            catch (Exception)
            {
                bIsPrivate = false;
            }
            return (bIsPrivate);
        }

        public static StringBuilder sLog = new StringBuilder("Debugging Log.");
        /// <summary>
        /// This flag is shared by all callers. StartLogging and StopLogging set it without taking
        /// oLogLock.
        /// </summary>
        static Boolean bLogging = false;
        private static object oLogLock = new object();
    }
}
