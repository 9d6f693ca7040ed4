/*
 * Formats bytes as a space-separated hex dump for log messages.
 */
using System;

namespace MTPFetcher
{
    public class Utility
    {
        public static string FormatRawData4Logger(byte[] rawData)
        {
            string retStr = string.Empty;
            // The dump stops at 128 bytes; for example, {0x0A, 0xFF} becomes "0A FF ".
            int dumpCount = rawData.Length > 128 ? 128 : rawData.Length;
            for (int i = 0; i < dumpCount; i++)
            {
                retStr += String.Format("{0,0:X2} ", rawData[i]);
            }
            return retStr;
        }
    }


}
