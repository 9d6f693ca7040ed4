// Stand-in for WpdMtpLib (Windows Portable Devices): reads MTP's ObjectInfo dataset.
using System;
using System.Text;

namespace WpdMtpLib
{
    public class ObjectInfo
    {
        public ushort ObjectFormat { get; }
        public uint ObjectCompressedSize { get; }
        public uint ImagePixWidth { get; }
        public uint ImagePixHeight { get; }
        public string Filename { get; }
        public string DateModified { get; }

        public ObjectInfo(byte[] data)
        {
            ObjectFormat = BitConverter.ToUInt16(data, 4);
            ObjectCompressedSize = BitConverter.ToUInt32(data, 8);
            ImagePixWidth = BitConverter.ToUInt32(data, 26);
            ImagePixHeight = BitConverter.ToUInt32(data, 30);
            int pos = 52;
            Filename = ReadString(data, ref pos);
            ReadString(data, ref pos); // DateCreated
            DateModified = ReadString(data, ref pos);
        }

        // MTP string: the count of UTF-16LE characters with the terminating null, then the characters.
        static string ReadString(byte[] data, ref int pos)
        {
            int count = data[pos++];
            string result = Encoding.Unicode.GetString(data, pos, Math.Max(count - 1, 0) * 2);
            pos += count * 2;
            return result;
        }
    }
}
