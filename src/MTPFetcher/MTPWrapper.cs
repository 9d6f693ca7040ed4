/*
 * Wraps an MtpCommand session to list, fetch, resize and delete images on a connected MTP phone.
 * Init opens the first device that reports storage and remembers its manufacturer; the public
 * methods then issue MTP operations through the shared mCommand field, so Init must succeed first.
 * The full file listing starts from the DCIM folder at the root of each storage and walks down by
 * calling GetObjectHandles and then GetObjectInfo on each child. The selected-file listing looks
 * instead for a .bmp-suffixed file whose bytes start with ConfigFileFirstLine, and returns the
 * files it names; isIOSDevice decides which folders are searched. Image payloads are returned
 * Base64-encoded and are optionally resized through ImageFileConverter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using WpdMtpLib;
using log4net;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.IO;
using System.Globalization;

namespace MTPFetcher
{
    /// <summary>
    /// MTPDeviceUtillity
    /// </summary>
    public class MTPWrapper
    {
        #region - Const member -

        /// <summary>
        /// Reference point for ConvertMTPDateToUnixTime; it is in UTC, so subtracting it from a
        /// UTC-converted DateTime gives the real elapsed time.
        /// </summary>
        private static readonly DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Compared exactly and case-sensitively with the manufacturer read in Init, to choose how
        /// GetSelectedFileInfoList picks folders.
        /// </summary>
        static string Apple_Manufacturer = "Apple Inc.";

        /// <summary>
        /// Only files whose lower-cased name ends with this suffix are probed as the selection list
        /// file; getObjectInfoInFolder also lists them alongside images.
        /// </summary>
        static string ConfigFileSuffix = ".bmp";
        /// <summary>
        /// A selection list file must start with exactly these characters, one byte each; the bytes
        /// after them hold the file names.
        /// </summary>
        static string ConfigFileFirstLine = "haokan";
        /// <summary>
        /// Static initializers run in textual order, so this must stay below ConfigFileFirstLine,
        /// or Length would be read from a null string.
        /// </summary>
        static int lenConfigFileFirstLine = ConfigFileFirstLine.Length;

        // MTP object format code of a folder (Association)
        const ushort ObjectFormatAssociation = 0x3001;

        #endregion

        #region - Not-public member -

        /// <summary>
        /// The open MTP session shared by every operation; Init sets it and the finalizer closes
        /// it. Only GetAllFileInfoList and GetSelectedFileInfoList check it for null.
        /// </summary>
        MtpCommand mCommand;
        /// <summary>
        /// Manufacturer of the opened device; it is never null after a successful Init, because a
        /// null answer is stored as an empty string.
        /// </summary>
        string deviceManufacturer;


        /// <summary>
        /// Pairs an object handle with its storage ID, because GetObjectHandles needs both the
        /// storage and the parent handle to list children.
        /// </summary>
        class MTPObjectHandle
        {
            public MTPObjectHandle(uint storageId, uint objectHandle)
            {
                StorageId = storageId;
                ObjectHandle = objectHandle;
            }
            public uint StorageId { get; set; }
            public uint ObjectHandle { get; set; }
        }

        /// <summary>
        /// Image file size.
        /// </summary>
        class ImageSize
        {
            /// <summary>
            /// Both stay 0 when neither ObjectInfo nor the decoded image gives a dimension; GetFile
            /// then skips resizing, because 0 is never above forceSize.
            /// </summary>
            internal long Height { get; set; }
            internal long Width { get; set; }

        }
        #endregion

        /// <summary>
        /// Tells getObjectInfoInFolder whether to collect child folders or child files; children of
        /// the other kind are skipped.
        /// </summary>
        public enum ObjectType
        {
            FOLDER = 0,
            FILE = 1,
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~MTPWrapper()
        {
            // Closes the session only if Init created one, releasing the device when the wrapper
            // is finalized.
            if (null != mCommand)
            {
                mCommand.Close();
            }
        }

        /// <summary>
        /// MTP initialize
        /// </summary>
        /// <returns>true:Success, false:Failed </returns>
        public bool Init()
        {
            LOG.Info("Enter");

            mCommand = new MtpCommand();

            string[] deviceIds = mCommand.GetDeviceIds();
            LOG.InfoFormat("GetDeviceIds:[{0}]", String.Join(" ,", deviceIds));
            // An empty array means no portable device is present, and the method returns false
            // before opening anything.
            if (0 == deviceIds.Length)
            {
                LOG.Error("Leave - Device not found.");
                return false;
            }

            // 注意：MtpLibはデバイスと言ったルートオブジェクトを取得しようとすると
            // Openに失敗するため、SDカードがあるドライブなどを開くようにする。
            foreach (string deviceId in deviceIds)
            {
                string deviceFriendlyName = mCommand.GetDeviceFriendlyName(deviceId);
                LOG.InfoFormat("deviceFriendlyName:{0}", deviceFriendlyName);

                // Devices are opened one at a time. The first one whose GetStorageIDs answer
                // carries data stays open as the session; the others are closed at the end of each
                // pass.
                mCommand.Open(deviceId);
                // GetStorageIds
                MtpResponse res = mCommand.Execute(MtpOperationCode.GetStorageIDs, null);
                WriteMTPResponse2Logger(res);

                // Data holds the storage ID array; a failed or empty answer means this device is
                // skipped.
                if (res.ResponseCode == MtpResponseCode.OK && res.Data != null && res.Data.Length > 0)
                {
                    // 対象デバイス（スマホ）はストレージが1つのはず
                    LOG.InfoFormat("Leave - storageIds:[{0}]", String.Join<UInt32>(" ,", Utils.GetUIntArray(res.Data)));
                    
                    string tmpManufacturer = mCommand.GetDeviceManufacturer(deviceId);
                    // Stored for isIOSDevice; a null manufacturer becomes an empty string so that
                    // comparison never sees null.
                    deviceManufacturer = tmpManufacturer ?? "";
                    LOG.InfoFormat("deviceManufacturer:{0}", tmpManufacturer);

                    return true;
                }

                mCommand.Close();
            }

            // Reached only when no device reported storage; every device tried was closed, so
            // mCommand now holds a closed session.
            LOG.Error("Leave - MTP device not found.");
            return false;
        }

        /// <summary>
        /// Get all image list
        /// </summary>
        /// <returns>All image file list.If no files were found then returns empty list.</returns>
        public List<FileInfo> GetAllFileInfoList()
        {
            LOG.Info("Enter");

            // Stays null when Init never ran or no storage has a root DCIM folder, so callers must
            // handle null as well as an empty list.
            List<FileInfo> result = null;
            if (null != mCommand)
            {
                List<MTPObjectHandle> dcimFolderHandles = GetAllDCIMFolderHandles();
                if (0 < dcimFolderHandles.Count)
                {
                    result = new List<FileInfo>();
                    foreach (var item in dcimFolderHandles)
                    {
                        // Each DCIM folder is walked recursively, and the results are concatenated
                        // in storage order.
                        result.AddRange(GetFileInfoList(item));
                    }
                }
            }

            LOG.Info("Leave");
            return result;
        }

        /// <summary>
        /// Read file from smartphone storage.
        /// </summary>
        /// <param name="handleId">object handle ID</param>
        /// <param name="forceSize">image file width*height size(pix).If not need convert then specify zero.</param>
        /// <returns>image file or null</returns>
        public ImageFile GetFile(uint handleId, uint forceSize = 1200)
        {
            LOG.InfoFormat("Enter - handleId:{0}", handleId);

            ImageFile result = null;
            // Downloads the whole object into memory in a single GetObject call.
            MtpResponse res = mCommand.Execute(MtpOperationCode.GetObject, new uint[] { handleId });
            WriteMTPResponse2Logger(res);

            // Non-image payloads and MTP errors both end in the else branch, which returns null.
            if (IsValidImageFile(res))
            {
                byte[] data = res.Data;
                if (0 != forceSize)
                {
                    // Costs an extra GetObjectInfo round trip, and decodes the image bytes when
                    // the device reports zero dimensions.
                    ImageSize orgImgSize = GetImageSize(handleId, data);
                    // Only width is checked. With forceSize 1200, a 4000-pixel-wide photo is
                    // converted, while an 800-pixel-wide one, or one whose width stayed 0, is
                    // returned unchanged.
                    if (forceSize < orgImgSize.Width)
                    {
                        data = ImageFileConverter.ConvertImageSize(data, forceSize).ToArray();
                    }
                }
                result = CreateImageFile(handleId, data);
            }
            else
            {
                LOG.ErrorFormat("Mtp error occured : {0}", res.ResponseCode.ToString());
            }

            LOG.Info("Leave");
            return result;
        }

        /// <summary>
        /// Read file information from smartphone storage.
        /// </summary>
        /// <param name="handleId">object handle ID</param>
        /// <returns>file information or null</returns>
        public ObjectInfo GetFileInfo(uint handleId)
        {
            ObjectInfo result = null;

            LOG.InfoFormat("Enter - handleId:{0}", handleId);
            MtpResponse res = mCommand.Execute(MtpOperationCode.GetObjectInfo, new uint[] { handleId });
            WriteMTPResponse2Logger(res);

            // Returns the parsed ObjectInfo only when the device answered OK with a non-empty
            // dataset; otherwise it logs the response code and returns null.
            if (res.ResponseCode == MtpResponseCode.OK && res.Data != null && res.Data.Length > 0)
            {
                result = new ObjectInfo(res.Data);
            }
            else
            {
                LOG.ErrorFormat("Mtp error occured : {0}", res.ResponseCode.ToString());
            }

            LOG.Info("Leave");
            return result;
        }


        /// <summary>
        /// Read thumbnail of image.If can't find own thumbnail then return converted image itself.
        /// </summary>
        /// <param name="handleId">object handle ID</param>
        /// <param name="forceSize">image file width*height size(pix).If not need convert then specify zero.</param>
        /// <returns></returns>
        public ImageFile GetThumbnail(uint handleId, uint forceSize = 0)
        {
            LOG.InfoFormat("Enter - handleId:{0}, forceSize:{1}", handleId, forceSize);

            MtpResponse res = mCommand.Execute(MtpOperationCode.GetThumb, new uint[] { handleId });
            WriteMTPResponse2Logger(res);

            ImageFile result = null;
            if (IsValidImageFile(res))
            {
                byte[] data = res.Data;
                // Unlike GetFile, a nonzero forceSize here always converts the thumbnail, whatever
                // its current size.
                if (0 != forceSize)
                {
                    data = ImageFileConverter.ConvertImageSize(data, forceSize).ToArray();
                }
                result = CreateImageFile(handleId, data);
            }
            else
            {
                // No usable thumbnail falls back to the full image, which costs a full download;
                // the result is null if that object is not a recognized image either.
                result = CreateThumbnailImageFile(handleId, forceSize);
            }

            LOG.Info("Leave");
            return result;
        }

        /// <summary>
        /// Prefers the dimensions stored in ObjectInfo and decodes the image bytes only when either
        /// one is 0. Decoding errors are logged and leave the zeros in place, so they never escape
        /// this method.
        /// </summary>
        private ImageSize GetImageSize(uint handleId, byte[] input)
        {
            LOG.InfoFormat("Enter - handleId:{0}", handleId);

            ImageSize org = new ImageSize();
            MtpResponse res = mCommand.Execute(MtpOperationCode.GetObjectInfo, new uint[] { handleId });
            WriteMTPResponse2Logger(res);

            if (res.ResponseCode == MtpResponseCode.OK && res.Data != null && res.Data.Length > 0)
            {
                ObjectInfo objInfo = new ObjectInfo(res.Data);
                org.Height = objInfo.ImagePixHeight;
                org.Width = objInfo.ImagePixWidth;
            }

            // Either dimension missing triggers the fallback; a successful decode overwrites both
            // values.
            if (org.Height == 0 || org.Width == 0)
            {
                LOG.InfoFormat("get real Height&Width from image data");
                try
                {
                    GetImageSizeFromImageData(input, org);
                }
                catch (Exception ex)
                {
                    LOG.Error(ex.ToString());
                }
            }

            LOG.InfoFormat("Leave");
            return org;
        }

        /// <summary>
        /// Decodes the bytes with WPF imaging and reads the pixel sizes from a frame added to a
        /// format-specific encoder. Only JPEG and PNG are accepted; any other format logs the
        /// leading bytes and throws, for GetImageSize to catch.
        /// </summary>
        private void GetImageSizeFromImageData(byte[] input, ImageSize org)
        {
            MemoryStream stream = new MemoryStream(input);
            BitmapImage bmpImg = new BitmapImage();
            // StreamSource takes effect only when set between BeginInit and EndInit. EndInit
            // decodes the stream, so corrupt data can throw here, before the format switch is
            // reached.
            bmpImg.BeginInit();
            bmpImg.StreamSource = stream;
            bmpImg.EndInit();
            switch (ImageFileDetector.DetectImageFormat(input))
            {
                case ImageFileDetector.ImageFormat.JPEG:
                    JpegBitmapEncoder jpgEnc = new JpegBitmapEncoder();
                    jpgEnc.Frames.Add(BitmapFrame.Create(bmpImg));
                    org.Height = jpgEnc.Frames[0].PixelHeight;
                    org.Width = jpgEnc.Frames[0].PixelWidth;
                    break;

                case ImageFileDetector.ImageFormat.PNG:
                    PngBitmapEncoder pngEnc = new PngBitmapEncoder();
                    pngEnc.Frames.Add(BitmapFrame.Create(bmpImg));
                    org.Height = pngEnc.Frames[0].PixelHeight;
                    org.Width = pngEnc.Frames[0].PixelWidth;
                    break;

                default:
                    LOG.InfoFormat("image rawdata:{0}", Utility.FormatRawData4Logger(input));
                    throw new Exception("Can't recognized format.");
            }
        }

        /// <summary>
        /// Wraps the bytes as Base64 text. data_size is the raw byte count, not the text length: 3
        /// bytes become 4 Base64 characters with data_size 3.
        /// </summary>
        private ImageFile CreateImageFile(uint handleId, byte[] imageData)
        {
            LOG.InfoFormat("Enter - handleId:{0}, imageData length:{1}", handleId, imageData.Length);

            ImageFile imgFile = new ImageFile();
            imgFile.handle_id = handleId;
            imgFile.file_image = Convert.ToBase64String(imageData);
            imgFile.data_size = imageData.Length;

            LOG.InfoFormat("Leave");
            return imgFile;
        }

        /// <summary>
        /// Fallback for GetThumbnail that downloads the full object and always passes it to
        /// ImageFileConverter.ConvertImageSize with imageSize as given, including 0. Returns null
        /// when the object is not a recognized image.
        /// </summary>
        private ImageFile CreateThumbnailImageFile(uint handleId, uint imageSize)
        {
            LOG.InfoFormat("Enter - handleId:{0}, imageSize:{1}", handleId, imageSize);

            ImageFile imgFile = null;
            // サムネイルが見つからなかった場合はそのままのイメージを変換して返却する。
            MtpResponse res = mCommand.Execute(MtpOperationCode.GetObject, new uint[] { handleId });
            WriteMTPResponse2Logger(res);

            if (IsValidImageFile(res))
            {
                MemoryStream converted = ImageFileConverter.ConvertImageSize(res.Data, imageSize);
                imgFile = new ImageFile();
                imgFile.handle_id = handleId;
                imgFile.file_image = Convert.ToBase64String(converted.ToArray());
                // Taken from the converted stream, so it matches the bytes that were actually
                // encoded.
                imgFile.data_size = (int)converted.Length;
            }

            LOG.InfoFormat("Leave");
            return imgFile;
        }

        /// <summary>
        /// Lists one folder's children, keeps PNG and JPEG files with a nonzero size, then recurses
        /// into each child folder. The result holds this folder's images first, then each
        /// subfolder's results depth-first, in handle order.
        /// </summary>
        private List<FileInfo> GetFileInfoList(MTPObjectHandle parentFolderHandle)
        {
            LOG.InfoFormat("Enter - parentFolderHandle:{0}", parentFolderHandle);

            List<FileInfo> childFileList = new List<FileInfo>();
            List<UInt32> childFolderhandleIdList = new List<uint>();
            // ファイルオブジェクトのリストを取得
            MtpResponse res = mCommand.Execute(MtpOperationCode.GetObjectHandles, new uint[] { parentFolderHandle.StorageId, 0, parentFolderHandle.ObjectHandle });
            WriteMTPResponse2Logger(res);
            if (res.ResponseCode == MtpResponseCode.OK && res.Data != null && res.Data.Length > 0)
            {
                uint[] objectHandles = Utils.GetUIntArray(res.Data);

                // ファイルオブジェクトの情報を取得
                foreach (uint handleId in objectHandles)
                {
                    res = mCommand.Execute(MtpOperationCode.GetObjectInfo, new uint[] { handleId });
                    WriteMTPResponse2Logger(res);
                    if (res.ResponseCode == MtpResponseCode.OK && res.Data != null && res.Data.Length > 0)
                    {
                        ObjectInfo objInfo = new ObjectInfo(res.Data);
                        // フォルダだったらフォルダ階層を下って処理
                        if (ObjectFormatAssociation == objInfo.ObjectFormat)
                        {
                            // Deferred until every file at this level is listed, which keeps a
                            // folder's own images ahead of its subfolders' images.
                            childFolderhandleIdList.Add(handleId);
                            continue;
                        }
                        // The type is decided by file extension alone, case-insensitively; the
                        // bytes are not inspected.
                        if (IsPngFile(objInfo.Filename) || IsJpegFile(objInfo.Filename))
                        {
                            if (0 != objInfo.ObjectCompressedSize)// sizeが0だったら無効
                            {
                                FileInfo info = new FileInfo();
                                info.handle_id = handleId;
                                info.file_name = objInfo.Filename;
                                info.file_size = objInfo.ObjectCompressedSize;
                                // Turns the MTP date text into Unix milliseconds; a malformed date
                                // throws out of the whole listing.
                                info.date_modified = ConvertMTPDateToUnixTime(objInfo.DateModified);
                                childFileList.Add(info);
                            }
                        }
                    }
                }


                // フォルダオブジェクトも処理
                foreach (uint handleId in childFolderhandleIdList)
                {
                    // The recursion passes on the parent's storage ID, so every handle below this
                    // folder is queried on the same storage.
                    childFileList.AddRange(GetFileInfoList(new MTPObjectHandle(parentFolderHandle.StorageId, handleId)));
                }
            }

            LOG.InfoFormat("Leave - result count:{0}", childFileList.Count);
            return childFileList;
        }

        /// <summary>
        /// Case-insensitive extension test: "IMG.PNG" matches, "photo.png.txt" does not.
        /// </summary>
        private bool IsPngFile(String fileName)
        {
            return fileName.ToLower().EndsWith(".png");
        }

        /// <summary>
        /// Both the three-letter and the four-letter JPEG extensions are accepted, in any case.
        /// </summary>
        private bool IsJpegFile(string fileName)
        {
            String fileNameLower = fileName.ToLower();
            return fileNameLower.EndsWith(".jpeg") || fileNameLower.EndsWith(".jpg");
        }

        /// <summary>
        /// Asks for every storage on the device and collects at most one root DCIM folder from
        /// each. The list is empty when GetStorageIDs fails or no storage has one.
        /// </summary>
        private List<MTPObjectHandle> GetAllDCIMFolderHandles()
        {
            LOG.Info("Enter");

            List<MTPObjectHandle> storageHandleIds = new List<MTPObjectHandle>();

            MtpResponse res = mCommand.Execute(MtpOperationCode.GetStorageIDs, null);
            WriteMTPResponse2Logger(res);
            if (res.ResponseCode == MtpResponseCode.OK && res.Data != null && res.Data.Length > 0)
            {
                uint[] storageIds = Utils.GetUIntArray(res.Data);

                foreach (uint storageId in storageIds)
                {
                    List<MTPObjectHandle> dcimHandleIds = GetDCIMFolderHandles(storageId);
                    storageHandleIds.AddRange(dcimHandleIds);
                }
            }

            LOG.InfoFormat("Leave - result count:{0}", storageHandleIds.Count);
            return storageHandleIds;
        }

        /// <summary>
        /// Scans only the storage's root objects and returns a one-element list for the first
        /// folder named exactly "DCIM" (case-sensitive), or an empty list.
        /// </summary>
        private List<MTPObjectHandle> GetDCIMFolderHandles(uint storageId)
        {
            LOG.Info("Enter");
            List<MTPObjectHandle> handleIds = new List<MTPObjectHandle>();

            // In MTP, 0xFFFFFFFF as the parent handle asks for the objects at the storage root,
            // and 0 as the format asks for all formats.
            MtpResponse res = mCommand.Execute(MtpOperationCode.GetObjectHandles, new uint[] { storageId, 0, uint.MaxValue });
            WriteMTPResponse2Logger(res);
            if (res.ResponseCode == MtpResponseCode.OK && res.Data != null && res.Data.Length > 0)
            {
                uint[] objectHandles = Utils.GetUIntArray(res.Data);
                foreach (uint handleId in objectHandles)
                {
                    res = mCommand.Execute(MtpOperationCode.GetObjectInfo, new uint[] { handleId });
                    WriteMTPResponse2Logger(res);
                    if (res.ResponseCode == MtpResponseCode.OK && res.Data != null && res.Data.Length > 0)
                    {
                        ObjectInfo objInfo = new ObjectInfo(res.Data);
                        // FolderならDCIMかどうかチェック
                        if (ObjectFormatAssociation == objInfo.ObjectFormat
                            && "DCIM" == objInfo.Filename)
                        {
                            handleIds.Add(new MTPObjectHandle(storageId, handleId));
                            // Stops at the first match, so each storage adds at most one DCIM
                            // handle.
                            break;
                        }
                    }
                }
            }

            LOG.InfoFormat("Leave - result count:{0}", handleIds.Count);
            return handleIds;
        }
        /// <summary>
        /// convert samsung mtp date to unixTime.
        /// dateFormat:yyyyMMddTHHmmss.f  ex.20140907T040649.1
        /// </summary>
        /// <param name="mtpDate"></param>
        /// <returns>UnixTime msec</returns>
        private Int64 ConvertMTPDateToUnixTime(String mtpDate)
        {
            // remove .f
            mtpDate = mtpDate.Substring(0, 15);
            // Keeps the first 15 characters and drops the fraction after the dot. It parses them
            // as local time, converts to UTC and subtracts UNIX_EPOCH. The cast truncates to whole
            // seconds before the multiplication, so results are always multiples of 1000. A string
            // shorter than 15 characters makes Substring throw.
            return (Int64)(
                DateTime.ParseExact(mtpDate, @"yyyyMMddTHHmmss", CultureInfo.InvariantCulture).ToUniversalTime()
                - UNIX_EPOCH).TotalSeconds * 1000;
        }

        /// <summary>
        /// Logs the response code and, when data exists, its size and a hex dump of at most its
        /// first 128 bytes. It follows every Execute in this class except the one in
        /// getConfigFileAndResult.
        /// </summary>
        private void WriteMTPResponse2Logger(MtpResponse mtpResponse)
        {
            if (null == mtpResponse.Data)
            {
                LOG.InfoFormat("mtpResponse result:{0}, data is null", mtpResponse.ResponseCode);
                return;
            }

            LOG.InfoFormat("mtpResponse result:{0}, data size:{1}", mtpResponse.ResponseCode, mtpResponse.Data.Length);
            LOG.InfoFormat("mtpResponse rawdata:{0}", Utility.FormatRawData4Logger(mtpResponse.Data));
        }

        /// <summary>
        /// A successful MTP response is not enough: the payload must also be non-empty, and
        /// ImageFileDetector must report a format other than OTHER.
        /// </summary>
        private bool IsValidImageFile(MtpResponse mtpResponse)
        {
            return mtpResponse.ResponseCode == MtpResponseCode.OK
                && mtpResponse.Data != null
                && mtpResponse.Data.Length > 0
                && ImageFileDetector.DetectImageFormat(mtpResponse.Data) != ImageFileDetector.ImageFormat.OTHER;
        }

        /// <summary>
        /// Delete file from smartphone storage.
        /// </summary>
        /// <param name="handleId">object handle ID</param>
        /// <returns>delete file or null</returns>
        public DeleteFile DeleteFile(uint handleId)
        {
            DeleteFile result = null;

            LOG.InfoFormat("Enter - handleId:{0}", handleId);
            MtpResponse res = mCommand.Execute(MtpOperationCode.DeleteObject, new uint[] { handleId });
            WriteMTPResponse2Logger(res);

            // Only an OK response produces a result, with del_flag set to the string "true"; a
            // failure is logged and returns null.
            if (res.ResponseCode == MtpResponseCode.OK)
            {
                result = new DeleteFile();
                result.handle_id = handleId;
                result.del_flag = "true";
            }
            else
            {
                LOG.ErrorFormat("Mtp error occured : {0}", res.ResponseCode.ToString());
            }

            LOG.Info("Leave");
            return result;
        }


        /// <summary>
        /// Get file list selected by user from smartphone
        /// </summary>
        /// <returns>file list</returns>
        public List<SelectedFileInfo> GetSelectedFileInfoList()
        {
            LOG.Info("Enter");

            // Null when Init never ran or no DCIM folder exists; empty when folders exist but no
            // valid selection list file is found.
            List<SelectedFileInfo> result = null;
            if (null != mCommand)
            {
                List<MTPObjectHandle> dcimFolderHandles = GetAllDCIMFolderHandles();
                if (0 < dcimFolderHandles.Count)
                {
                    result = new List<SelectedFileInfo>();
                    if (isIOSDevice())
                    {
                        result.AddRange(GetSelectedFileInfoList_IOS(dcimFolderHandles));
                    }
                    else
                    {
                        result.AddRange(GetSelectedFileInfoList_Android(dcimFolderHandles));
                    }
                }
            }

            LOG.Info("Leave");
            return result;
        }

        /// <summary>
        /// Exact, case-sensitive match against Apple_Manufacturer; an empty manufacturer takes the
        /// other path.
        /// </summary>
        private bool isIOSDevice()
        {
            return deviceManufacturer == Apple_Manufacturer;
        }

        /// <summary>
        /// Searches the top level of every DCIM folder for a selection list file and keeps the
        /// folder whose list file is newest. Returns that folder's listed files followed by the
        /// list file itself, or an empty list.
        /// </summary>
        private List<SelectedFileInfo> GetSelectedFileInfoList_Android(List<MTPObjectHandle> dcimFolderHandles)
        {
            List<SelectedFileInfo> result = new List<SelectedFileInfo>();

            SelectedFileInfo[] configFileInfoList = new SelectedFileInfo[dcimFolderHandles.Count];
            // Each slot is filled through the ref argument of getConfigFileAndResult, which
            // replaces the initial null with a new list.
            List<SelectedFileInfo>[] fileListInFolder = new List<SelectedFileInfo>[dcimFolderHandles.Count];

            int foundConfigFileInFolderIndex = -1;
            for (int i = 0; i < dcimFolderHandles.Count; i++)
            {
                List<SelectedFileInfo> fileList = getObjectInfoInFolder(
                    new MTPObjectHandle(dcimFolderHandles[i].StorageId, dcimFolderHandles[i].ObjectHandle),
                    ObjectType.FILE);

                configFileInfoList[i] = getConfigFileAndResult(fileList, ref fileListInFolder[i]);
                if (configFileInfoList[i] != null)
                {
                    if (foundConfigFileInFolderIndex == -1)
                    {
                        foundConfigFileInFolderIndex = i;
                    }
                    else
                    {
                        // ObjectSortByDateDesc returns a positive value when the second file is
                        // newer, or equally new with a larger handle, so the index moves to the
                        // newer list file.
                        if (ObjectSortByDateDesc(configFileInfoList[foundConfigFileInFolderIndex], configFileInfoList[i]) > 0)
                        {
                            foundConfigFileInFolderIndex = i;
                        }
                    }
                }
            }

            if (foundConfigFileInFolderIndex != -1)
            {
                // A list file that names no existing nonzero-size file counts as no selection.
                if (configFileInfoList[foundConfigFileInFolderIndex] != null && fileListInFolder[foundConfigFileInFolderIndex].Count > 0)
                {
                    result.AddRange(fileListInFolder[foundConfigFileInFolderIndex]);
                    result.Add(configFileInfoList[foundConfigFileInFolderIndex]);
                }
            }

            return result;
        }

        /// <summary>
        /// Uses only the first DCIM folder. It sorts that folder's subfolders newest first, gathers
        /// files from at most the two newest, then looks for the list file among those files.
        /// </summary>
        private List<SelectedFileInfo> GetSelectedFileInfoList_IOS(List<MTPObjectHandle> dcimFolderHandles)
        {
            List<SelectedFileInfo> result = new List<SelectedFileInfo>();
            MTPObjectHandle dcimObject = dcimFolderHandles[0]; // dcim folder只有一个
            List<SelectedFileInfo> subFolderList = getObjectInfoInFolder(dcimObject, ObjectType.FOLDER);
            if (subFolderList.Count > 0)
            {
                int numOfSubFoldersToCheck = 2;
                List<SelectedFileInfo> fileList = new List<SelectedFileInfo>();
                // Subfolder dates come from ObjectInfo; equal dates put the larger handle first.
                subFolderList.Sort(ObjectSortByDateDesc);

                for (int firstNFolders = 0; firstNFolders < subFolderList.Count && firstNFolders < numOfSubFoldersToCheck; firstNFolders++ )
                {
                    List<SelectedFileInfo> fileListInSubfolder = getObjectInfoInFolder(
                        new MTPObjectHandle(subFolderList[firstNFolders].storage_id, subFolderList[firstNFolders].handle_id),
                        ObjectType.FILE);
                    fileList.AddRange(fileListInSubfolder);
                }

                result.AddRange(GetSelectedFile_IOS(fileList));
            }

            return result;
        }

        /// <summary>
        /// Copies every field, so flagging the list file with config_file "true" leaves the entry
        /// in fileList unchanged; a null input gives an empty object.
        /// </summary>
        private SelectedFileInfo cloneFileInfo(SelectedFileInfo fi)
        {
            SelectedFileInfo result = new SelectedFileInfo();
            if (fi != null)
            {
                result.file_name = fi.file_name;
                result.file_size = fi.file_size;
                result.date_modified = fi.date_modified;
                result.handle_id = fi.handle_id;
                result.config_file = fi.config_file;
                result.storage_id = fi.storage_id;
            }
            return result;
        }

        /// <summary>
        /// Sorts fileList newest first, in place and visible to the caller. It downloads each
        /// .bmp-suffixed, nonzero-size file and stops at the first one whose leading bytes equal
        /// ConfigFileFirstLine. Returns a flagged copy of that file, or null; retResult is always
        /// cleared or created, then filled with the matched entries.
        /// </summary>
        private SelectedFileInfo getConfigFileAndResult(List<SelectedFileInfo> fileList, ref List<SelectedFileInfo> retResult)
        {
            SelectedFileInfo configFile = null;
            if (retResult == null)
            {
                retResult = new List<SelectedFileInfo>();
            }

            // Clearing first means the caller never sees stale entries, even when no list file is
            // found.
            retResult.Clear();
            if (fileList != null && fileList.Count > 0)
            {
                fileList.Sort(ObjectSortByDateDesc); // sort by modified desc
                foreach (SelectedFileInfo item in fileList)
                {
                    if (item.file_name.ToLower().EndsWith(ConfigFileSuffix)
                        && item.file_size > 0)
                    {
                        MtpResponse res = mCommand.Execute(MtpOperationCode.GetObject, new uint[] { item.handle_id });
                        // A file shorter than the header is skipped without error.
                        if (res.ResponseCode == MtpResponseCode.OK && res.Data != null && res.Data.Length >= lenConfigFileFirstLine)
                        {
                            char[] chars = new char[lenConfigFileFirstLine];
                            // Array.Copy widens each byte to a char of the same value, so the
                            // header is compared byte by byte with the characters of
                            // ConfigFileFirstLine.
                            Array.Copy(res.Data, 0, chars, 0, lenConfigFileFirstLine);
                            string firstLine = new string(chars);
                            if (firstLine == ConfigFileFirstLine)
                            {
                                configFile = cloneFileInfo(item);
                                configFile.config_file = "true";

                                int lenData = res.Data.Length - lenConfigFileFirstLine;
                                byte[] data = new byte[lenData];
                                Array.Copy(res.Data, lenConfigFileFirstLine, data, 0, lenData);
                                // Everything after the header is decoded as UTF-8 and read as one
                                // file name per line.
                                string content = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);

                                // CRLF and lone CR are normalized to LF, so all three line-ending
                                // styles split the same way.
                                content = content.Replace("\r\n", "\n");
                                content = content.Replace("\r", "\n");
                                foreach (string fn in content.Split('\n'))
                                {
                                    // Trimmed, lower-cased names are compared with lower-cased
                                    // file names, so " IMG_01.JPG " matches img_01.jpg; blank
                                    // lines are ignored.
                                    string fn2 = fn.Trim().ToLower();
                                    if (fn2.Length > 0)
                                    {
                                        // Only the first entry with that name and a nonzero size
                                        // is taken; names with no match are skipped without a
                                        // message.
                                        foreach (SelectedFileInfo item2 in fileList)
                                        {
                                            if (item2.file_size > 0 && item2.file_name.ToLower() == fn2)
                                            {
                                                item2.config_file = "false";
                                                // Entries are added by reference, so retResult
                                                // shares objects with fileList.
                                                retResult.Add(item2);
                                                break; // for inner loop
                                            }
                                        }
                                    }
                                }
                                // Only the newest valid list file is used; older candidates are
                                // never downloaded.
                                break; // for outer loop
                            }
                        }
                    }
                }
            }
            return configFile;
        }
        /// <summary>
        /// Gives the same result shape as the Android path: the listed files, then the list file
        /// last, or an empty list when either part is missing.
        /// </summary>
        private List<SelectedFileInfo> GetSelectedFile_IOS(List<SelectedFileInfo> fileList)
        {
            List<SelectedFileInfo> result = new List<SelectedFileInfo>();
            List<SelectedFileInfo> selectedFiles = new List<SelectedFileInfo>();
            SelectedFileInfo configFile = getConfigFileAndResult(fileList, ref selectedFiles);
            if (configFile != null && selectedFiles.Count > 0)
            {
                result.AddRange(selectedFiles);
                result.Add(configFile);
            }
            return result;
        }

        /// <summary>
        /// Lists only the direct children of one folder and never descends into subfolders. For
        /// FOLDER it returns folders with file_size -1. For FILE it returns nonzero-size PNG and
        /// JPEG files, plus .bmp-suffixed files unless onlyImageFile is set.
        /// </summary>
        private List<SelectedFileInfo> getObjectInfoInFolder(MTPObjectHandle parentFolderHandle, ObjectType objectType, bool onlyImageFile = false)
        {
            LOG.InfoFormat("Enter - parentFolderHandle:{0}", parentFolderHandle);

            List<SelectedFileInfo> childFileList = new List<SelectedFileInfo>();
            MtpResponse res = mCommand.Execute(MtpOperationCode.GetObjectHandles, new uint[] { parentFolderHandle.StorageId, 0, parentFolderHandle.ObjectHandle });
            WriteMTPResponse2Logger(res);
            if (res.ResponseCode == MtpResponseCode.OK && res.Data != null && res.Data.Length > 0)
            {
                uint[] objectHandles = Utils.GetUIntArray(res.Data);
                foreach (uint handleId in objectHandles)
                {
                    res = mCommand.Execute(MtpOperationCode.GetObjectInfo, new uint[] { handleId });
                    WriteMTPResponse2Logger(res);
                    if (res.ResponseCode == MtpResponseCode.OK && res.Data != null && res.Data.Length > 0)
                    {
                        ObjectInfo objInfo = new ObjectInfo(res.Data);
                        if (objInfo.ObjectFormat == ObjectFormatAssociation)
                        {
                            if (objectType == ObjectType.FOLDER)
                            {
                                SelectedFileInfo info = new SelectedFileInfo();
                                info.handle_id = handleId;
                                info.file_name = objInfo.Filename;
                                info.file_size = -1L; // silly mtp lib did not return folder size exactly, so hardcode it
                                info.date_modified = ConvertMTPDateToUnixTime(objInfo.DateModified);
                                info.config_file = "false";
                                info.storage_id = parentFolderHandle.StorageId;
                                childFileList.Add(info);
                            }
                            // Folders never reach the file checks, whatever objectType asks for.
                            continue;
                        }

                        if (objectType == ObjectType.FILE)
                        {
                            if (objInfo.ObjectCompressedSize != 0) // if size is 0, invalid file
                            {
                                bool isImageFile = IsPngFile(objInfo.Filename) || IsJpegFile(objInfo.Filename);
                                bool isResultFile = false;
                                if (!onlyImageFile)
                                {
                                    isResultFile = objInfo.Filename.ToLower().EndsWith(ConfigFileSuffix);
                                }

                                if (isImageFile || isResultFile)
                                {
                                    SelectedFileInfo info = new SelectedFileInfo();
                                    info.handle_id = handleId;
                                    info.file_name = objInfo.Filename;
                                    info.file_size = objInfo.ObjectCompressedSize;
                                    info.date_modified = ConvertMTPDateToUnixTime(objInfo.DateModified);
                                    info.config_file = "false";
                                    info.storage_id = parentFolderHandle.StorageId;
                                    childFileList.Add(info);
                                }
                            }
                        }
                    }
                }
            }

            LOG.InfoFormat("Leave - result count:{0}", childFileList.Count);
            return childFileList;
        }

        /// <summary>
        /// Comparison for List.Sort that puts the newest date_modified first, with equal dates
        /// putting the larger handle_id first. For dates 2000 and 1000, CompareTo gives 1, and the
        /// negation to -1 places the 2000 entry ahead.
        /// </summary>
        private static int ObjectSortByDateDesc(SelectedFileInfo x, SelectedFileInfo y)
        {
            int comvalue = x.date_modified.CompareTo(y.date_modified);
            if (comvalue == 0)
            {
                comvalue = x.handle_id.CompareTo(y.handle_id);
            }
            return -comvalue; // desc
        }
    }
}
