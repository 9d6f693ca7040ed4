// Stand-in for WpdMtpLib (Windows Portable Devices): MTP's operation and response codes,
// an operation's answer, and the reading of MTP's uint32 arrays.
using System;

namespace WpdMtpLib
{
    public enum MtpOperationCode : ushort
    {
        GetStorageIDs = 0x1004,
        GetObjectHandles = 0x1007,
        GetObjectInfo = 0x1008,
        GetObject = 0x1009,
        GetThumb = 0x100A,
        DeleteObject = 0x100B,
    }

    public enum MtpResponseCode : ushort
    {
        OK = 0x2001,
        InvalidObjectHandle = 0x2009,
        NoThumbnailPresent = 0x2010,
    }

    public class MtpResponse
    {
        public MtpResponse(MtpResponseCode responseCode, byte[] data)
        {
            ResponseCode = responseCode;
            Data = data;
        }

        public MtpResponseCode ResponseCode { get; }
        public byte[] Data { get; }
    }

    public static class Utils
    {
        /// <summary>
        /// Reads an MTP uint32 array: the count, then the items, little-endian.
        /// </summary>
        public static uint[] GetUIntArray(byte[] data)
        {
            uint[] result = new uint[BitConverter.ToUInt32(data, 0)];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = BitConverter.ToUInt32(data, 4 + 4 * i);
            }
            return result;
        }
    }
}
