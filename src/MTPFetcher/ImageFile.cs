/*
 * Resizes and re-encodes image bytes and identifies their format from their leading bytes.
 * ImageFileConverter decodes the input with a width-only decode size, which keeps the aspect
 * ratio. It asks ImageFileDetector for the format of the original bytes and re-encodes as JPEG or
 * PNG to match. Any other format is logged as raw data and thrown. ImageFile is the per-handle
 * JSON record that MTPFetcher returns for file and thumbnail requests.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows.Media.Imaging;
using log4net;
using System.Reflection;

namespace MTPFetcher
{
    [DataContract()]
    public class ImageFile
    {
        [DataMember()]
        internal uint handle_id;

        [DataMember()]
        internal string file_image;

        [DataMember()]
        internal int data_size;
    }

    public class ImageFileConverter
    {
        private static readonly ILog LOG =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns a new stream positioned at 0 for the caller to read. Example: a 4000x3000 JPEG
        /// with imageSize 0 is decoded 190 pixels wide, with the height scaled by 3/4, and saved as
        /// JPEG.
        /// </summary>
        public static MemoryStream ConvertImageSize(byte[] input, uint imageSize)
        {
            LOG.InfoFormat("Enter - image length:{0}, imageSize:{1}", input.Length, imageSize);
            try
            {
                MemoryStream stream = new MemoryStream(input);

                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = stream;
                // A size of 0 selects the default width of 190. Any other value is used as the
                // width directly, so the 1200 passed by MTPWrapper's caller yields 1200-pixel-wide
                // output.
                image.DecodePixelWidth = (int)(imageSize == 0 ? 190u : imageSize);
                image.EndInit();

                MemoryStream result = new MemoryStream();

                // Detection runs on the original bytes rather than the decoded bitmap, so the
                // output keeps the input's format.
                ImageFileDetector.ImageFormat format = ImageFileDetector.DetectImageFormat(input);
                switch (format)
                {
                    case ImageFileDetector.ImageFormat.JPEG:
                        JpegBitmapEncoder jpeg = new JpegBitmapEncoder();
                        jpeg.Frames.Add(BitmapFrame.Create(image));
                        jpeg.Save(result);
                        break;
                    case ImageFileDetector.ImageFormat.PNG:
                        PngBitmapEncoder png = new PngBitmapEncoder();
                        png.Frames.Add(BitmapFrame.Create(image));
                        png.Save(result);
                        break;
                    // Unknown formats are logged as raw data before the throw, so the failing
                    // bytes can be inspected. The exception then reaches the catch below.
                    default:
                        LOG.InfoFormat("image rawdata:{0}", Utility.FormatRawData4Logger(input));
                        throw new Exception("Can't recognized format.");
                }

                // The encoder leaves the position at the end, so the stream is rewound before it
                // is handed back.
                result.Position = 0;

                LOG.InfoFormat("Leave - result length:{0}", result.Length);

                return result;
            }
            catch (Exception ex)
            {
                // Logs the exception and rethrows it, so callers still see the failure.
                LOG.Error(ex.ToString());
                throw ex;
            }

        }
    }

    public class ImageFileDetector
    {
        // JPEG Markerサイズ
        //JPEGファイルでは、マーカーと呼ばれるデータによって、
        //画像の記述内容が解釈されます。
        //マーカーは、内容に依存して
        //  2byte
        //  2byte ＋ 2byte以下のマーカー部ＳＩＺＥ＋18byte以下のマーカー部
        //       (画像縦横サイズ、圧縮方法・・・）
        //  2byte ＋ 2byte以下のマーカー部ＳＩＺＥ＋任意のセグメントサイズ
        //       (コメント情報等）
        //で構成されます。
        // 　2byte は、Markerの種類を示しています。
        //具体的には、Markerの開始位置であることと、
        //Markerの部分のバイト数（Marker開始位置から次のMarker開始位置なので固定）
        //SOIマーカー　始まりを示すマーカー
        //EOIマーカー　ファイル末尾であることを示すマーカー
        private static readonly byte[] SOI = { 0xFF, 0xD8 };
        private static readonly byte[] EOI = { 0xFF, 0xD9 };

        /// <summary>
        /// OTHER is the fallback for any input that matches neither signature.
        /// </summary>
        public enum ImageFormat { PNG = 0, JPEG, OTHER };

        /// <summary>
        /// The JPEG check runs first. Each check reads fixed leading bytes without a length guard.
        /// </summary>
        public static ImageFormat DetectImageFormat(byte[] input)
        {
            if (IsJpeg(input))
            {
                return ImageFormat.JPEG;
            }
            else if (IsPng(input))
            {
                return ImageFormat.PNG;
            }
            else
            {
                return ImageFormat.OTHER;
            }
        }

        /// <summary>
        /// An input shorter than 2 bytes makes the indexing throw IndexOutOfRangeException instead
        /// of returning false.
        /// </summary>
        private static bool IsJpeg(byte[] input)
        {
            //先頭２バイトがSOI（始まりを示すマーカー）であるか確認する
            if (input[0] != SOI[0] || input[1] != SOI[1])
            {
                return false;
            }
            return true;
        }

        private static bool IsPng(byte[] input)
        {
            //１バイト目から３バイトがPNGであるか確認する
            char[] charPng = new char[3];
            // Bytes 1 to 3 are widened into chars. A PNG signature carries "PNG" there after its
            // first byte 0x89. An input shorter than 4 bytes makes Array.Copy throw.
            Array.Copy(input, 1, charPng, 0, 3);
            string chkVal = new string(charPng);
            if (chkVal != "PNG")
            {
                return false;
            }

            return true;
        }
    }
}
