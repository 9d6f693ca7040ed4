// Stand-in for WpdMtpLib (Windows Portable Devices), which can't be had off Windows: a phone kept as a folder tree.
// Each subfolder of the folder that the environment variable WPDMTP_DEVICES names is one connected phone, its name
// the friendly name; an optional text file "manufacturer" in it gives the manufacturer. Each subfolder of a phone is
// a storage (ids 0x00010001, 0x00010002, ... in name order); below it folders are Association objects and files are
// objects, whose handle is derived from their path inside the phone. The phone keeps no separate thumbnails: GetThumb
// answers a file's own bytes, and NoThumbnailPresent for a folder or an unknown handle.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WpdMtpLib
{
    public class MtpCommand
    {
        const uint StorageIdBase = 0x00010001;
        const ushort FormatUndefined = 0x3000, FormatAssociation = 0x3001, FormatJpeg = 0x3801, FormatPng = 0x380B;

        string device;

        public string[] GetDeviceIds()
        {
            string devices = Environment.GetEnvironmentVariable("WPDMTP_DEVICES");
            return string.IsNullOrEmpty(devices) || !Directory.Exists(devices)
                ? new string[0] : Directory.GetDirectories(devices).OrderBy(d => d, StringComparer.Ordinal).ToArray();
        }

        public string GetDeviceFriendlyName(string deviceId)
        {
            return Path.GetFileName(deviceId);
        }

        public string GetDeviceManufacturer(string deviceId)
        {
            string path = Path.Combine(deviceId, "manufacturer");
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        public void Open(string deviceId)
        {
            device = deviceId;
        }

        public void Close()
        {
            device = null;
        }

        public MtpResponse Execute(MtpOperationCode code, uint[] param)
        {
            string[] storages = Directory.GetDirectories(device).OrderBy(s => s, StringComparer.Ordinal).ToArray();
            if (code == MtpOperationCode.GetStorageIDs)
            {
                return new MtpResponse(MtpResponseCode.OK, UIntArray(storages.Select((s, i) => StorageIdBase + (uint)i).ToArray()));
            }

            // GetObjectHandles(storage, format, parent), where parent 0xFFFFFFFF is the storage's root; the others take a handle
            uint handle = code == MtpOperationCode.GetObjectHandles ? param[2] : param[0];
            string path = handle == uint.MaxValue
                ? storages.ElementAtOrDefault((int)(param[0] - StorageIdBase))
                : storages.SelectMany(s => Directory.EnumerateFileSystemEntries(s, "*", SearchOption.AllDirectories))
                    .FirstOrDefault(p => Handle(p) == handle);
            if (code == MtpOperationCode.GetThumb && (path == null || Directory.Exists(path)))
            {
                return new MtpResponse(MtpResponseCode.NoThumbnailPresent, null);
            }
            if (path == null)
            {
                return new MtpResponse(MtpResponseCode.InvalidObjectHandle, null);
            }

            switch (code)
            {
                case MtpOperationCode.GetObjectHandles:
                    return new MtpResponse(MtpResponseCode.OK, UIntArray(Directory.GetFileSystemEntries(path)
                        .OrderBy(p => p, StringComparer.Ordinal).Select(Handle).ToArray()));
                case MtpOperationCode.GetObjectInfo:
                    return new MtpResponse(MtpResponseCode.OK, ObjectInfoData(path));
                case MtpOperationCode.GetObject:
                case MtpOperationCode.GetThumb:
                    return new MtpResponse(MtpResponseCode.OK, File.ReadAllBytes(path));
                case MtpOperationCode.DeleteObject:
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                    else
                    {
                        File.Delete(path);
                    }
                    return new MtpResponse(MtpResponseCode.OK, null);
                default:
                    throw new NotSupportedException(code.ToString());
            }
        }

        // FNV-1a of the path inside the phone, so that a handle stays the same from run to run
        uint Handle(string path)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(path.Substring(device.Length + 1)))
            {
                hash = (hash ^ b) * 16777619;
            }
            return hash == 0 || hash == uint.MaxValue ? 1 : hash;
        }

        static byte[] UIntArray(uint[] items)
        {
            byte[] data = new byte[4 + 4 * items.Length];
            BitConverter.GetBytes((uint)items.Length).CopyTo(data, 0);
            for (int i = 0; i < items.Length; i++)
            {
                BitConverter.GetBytes(items[i]).CopyTo(data, 4 + 4 * i);
            }
            return data;
        }

        // MTP's ObjectInfo dataset, little-endian
        static byte[] ObjectInfoData(string path)
        {
            bool folder = Directory.Exists(path);
            byte[] content = folder ? new byte[0] : File.ReadAllBytes(path);
            uint width = 0, height = 0;
            ushort format = FormatAssociation;
            if (!folder)
            {
                format = ImageFormat(content, out width, out height);
            }

            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(0u);                   // StorageID
            writer.Write(format);               // ObjectFormat
            writer.Write((ushort)0);            // ProtectionStatus
            writer.Write((uint)content.Length); // ObjectCompressedSize
            writer.Write((ushort)0);            // ThumbFormat
            writer.Write(new byte[12]);         // ThumbCompressedSize, ThumbPixWidth, ThumbPixHeight
            writer.Write(width);                // ImagePixWidth
            writer.Write(height);               // ImagePixHeight
            writer.Write(new byte[14]);         // ImageBitDepth, ParentObject, AssociationType, AssociationDesc
            writer.Write(0u);                   // SequenceNumber
            WriteString(writer, Path.GetFileName(path));
            WriteString(writer, "");            // DateCreated
            WriteString(writer, File.GetLastWriteTime(path).ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture));
            WriteString(writer, "");            // Keywords
            return stream.ToArray();
        }

        static void WriteString(BinaryWriter writer, string value)
        {
            writer.Write((byte)(value.Length == 0 ? 0 : value.Length + 1));
            if (value.Length > 0)
            {
                writer.Write(Encoding.Unicode.GetBytes(value + "\0"));
            }
        }

        // The format and pixel size of a PNG (IHDR) or a JPEG (SOF marker); 0 by 0 for another file
        static ushort ImageFormat(byte[] data, out uint width, out uint height)
        {
            width = height = 0;
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                width = BigEndian(data, 16, 4);
                height = BigEndian(data, 20, 4);
                return FormatPng;
            }
            if (data.Length < 2 || data[0] != 0xFF || data[1] != 0xD8)
            {
                return FormatUndefined;
            }
            for (int i = 2; i + 9 <= data.Length && data[i] == 0xFF; i += 2 + (int)BigEndian(data, i + 2, 2))
            {
                byte marker = data[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = BigEndian(data, i + 5, 2);
                    width = BigEndian(data, i + 7, 2);
                    break;
                }
            }
            return FormatJpeg;
        }

        static uint BigEndian(byte[] data, int offset, int length)
        {
            uint value = 0;
            for (int i = 0; i < length; i++)
            {
                value = value << 8 | data[offset + i];
            }
            return value;
        }
    }
}
