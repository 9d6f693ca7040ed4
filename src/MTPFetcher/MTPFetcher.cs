/*
 * Runs one command-line verb against an MTP device and returns the answer as a JSON stream.
 * Execute parses the arguments into a verb and an options object. For verbs that take handle ids,
 * it reads them from the JSON in the -p option, then dispatches to one public method. Each method
 * creates and initializes its own MTPWrapper, keeping no state between calls. Failures come back
 * as an ErrorStatus JSON with code 1 when Init fails, 2 when a list is null, and uint.MaxValue for
 * parse errors, unknown verbs or exceptions caught in Execute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CommandLine;
using CommandLine.Text;
using Newtonsoft.Json;
using WpdMtpLib;
using System.Runtime.Serialization.Json;
using log4net;
using System.Reflection;

namespace MTPFetcher
{
    public class MTPFetcher
    {
        private static readonly ILog LOG =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public MemoryStream Execute(string[] args)
        {
            try
            {
                LOG.InfoFormat("Start - {0}", String.Join(", ", args));
                string invokedVerb = null;
                object invokedVerbInstance = null;

                // The callback records the verb name from the options type's VerbAttribute and
                // keeps the options object for the casts below. A parse failure returns error code
                // uint.MaxValue.
                if (Parser.Default.ParseArguments(args, Options.Verbs).WithParsed(
                  (subOptions) =>
                  {
                      // if parsing succeeds the verb name and correct instance
                      // will be passed to onVerbCommand delegate (string,object)
                      invokedVerb = subOptions.GetType().GetCustomAttribute<VerbAttribute>().Name;
                      invokedVerbInstance = subOptions;
                  }).Tag == ParserResultType.NotParsed)
                {
                    // error message will have been displayed using the help text generator
                    // so no additional action is necessary
                    return CreateErrorStatus(uint.MaxValue);
                }
                // The verb strings must match the VerbAttribute names exactly. Every verb except
                // getfilelist and getselectedfilelist reads its handle ids from the -p JSON.
                if (invokedVerb == "getfilelist")
                {
                    return GetFileList();
                }
                else if (invokedVerb == "getfile")
                {
                    // The cast assumes the parsed options are GetFileSubOptions. Another type
                    // throws InvalidCastException, which ends in the catch block.
                    GetFileSubOptions getfileOptions = (GetFileSubOptions)invokedVerbInstance;

                    // A missing or malformed -p value makes deserialization throw or return null.
                    // Either way, the failure lands in the catch block with code uint.MaxValue.
                    Param registerParam = JsonConvert.DeserializeObject<Param>(getfileOptions.Param);

                    uint[] handleIdList = registerParam.HandleIds;

                    return GetFile(handleIdList);
                }
                else if (invokedVerb == "deletefile")
                {
                    GetFileSubOptions getfileOptions = (GetFileSubOptions)invokedVerbInstance;

                    Param registerParam = JsonConvert.DeserializeObject<Param>(getfileOptions.Param);

                    uint[] handleIdList = registerParam.HandleIds;

                    return DeleteFile(handleIdList);
                }
                else if (invokedVerb == "getselectedfilelist")
                {
                    return GetSelectedFileList();
                }
                else if (invokedVerb == "getthumbnail")
                {
                    GetFileSubOptions getfileOptions = (GetFileSubOptions)invokedVerbInstance;

                    Param registerParam = JsonConvert.DeserializeObject<Param>(getfileOptions.Param);

                    uint[] handleIdList = registerParam.HandleIds;
                    // ForceSize is read only for thumbnails and is passed on as the decode width.
                    // A value of 0 leaves the choice to the wrapper.
                    uint forceSize = registerParam.ForceSize;

                    return GetThumbnail(handleIdList,forceSize);
                }
                else if (invokedVerb == "getfileinfo")
                {
                    GetFileSubOptions getfileOptions = (GetFileSubOptions)invokedVerbInstance;

                    Param registerParam = JsonConvert.DeserializeObject<Param>(getfileOptions.Param);

                    uint[] handleIdList = registerParam.HandleIds;

                    return GetFileInfo(handleIdList);
                }
                else
                {
                    return CreateErrorStatus(uint.MaxValue);
                }
            }
            catch (Exception e)
            {
                // Unlike CreateErrorStatus, this path fills error_detail with the full exception
                // text, stack trace included.
                ErrorStatus errorStatus = new ErrorStatus();
                errorStatus.error_code = uint.MaxValue;
                errorStatus.error_detail = e.ToString();
                MemoryStream stream = new MemoryStream();
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ErrorStatus));
                ser.WriteObject(stream, errorStatus);
                stream.Position = 0;

                return stream;
            }
        }

        /// <summary>
        /// An empty list serializes as []. Only a null list is reported as error 2.
        /// </summary>
        public MemoryStream GetFileList()
        {
            LOG.InfoFormat("Enter");
            MTPWrapper wrapper = new MTPWrapper();

            if (wrapper.Init() == false)
            {
                LOG.InfoFormat("Leave - Init() is false");
                return CreateErrorStatus(1u);
            }

            List<FileInfo> fileInfoList = wrapper.GetAllFileInfoList();
            if (fileInfoList == null)
            {
                LOG.InfoFormat("Leave - fileInfoList is null");
                return CreateErrorStatus(2u);
            }
            MemoryStream stream = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<FileInfo>));
            ser.WriteObject(stream, fileInfoList);
            stream.Position = 0;
            LOG.InfoFormat("Leave");

            return stream;
        }

        /// <summary>
        /// Returns one entry per requested id, in request order. Example: for ids [5, 9] where 9
        /// fails, the second entry has handle_id 9, file_image null and data_size 0.
        /// </summary>
        public MemoryStream GetFile(uint[] handleIdList)
        {
            LOG.InfoFormat("Enter");
            MTPWrapper wrapper = new MTPWrapper();

            if (wrapper.Init() == false)
            {
                LOG.InfoFormat("Leave - Init() is false");
                return CreateErrorStatus(1u);
            }

            List<ImageFile> bitmapDataList = new List<ImageFile>();

            foreach (uint handleId in handleIdList)
            {
                ImageFile imageFile = null;
                try
                {
                    // The 1200 is passed to the wrapper as the image size for full-file fetches.
                    imageFile = wrapper.GetFile(handleId, 1200u);
                }
                catch (Exception)
                {
                    imageFile = null;
                }
                if (imageFile == null)
                {
                    imageFile = new ImageFile();
                    imageFile.handle_id = handleId;
                }
                bitmapDataList.Add(imageFile);

            }

            // Newtonsoft is used for the batch results. A stream built from a byte array already
            // starts at position 0, so no rewind is needed.
            string json = JsonConvert.SerializeObject(bitmapDataList);
            LOG.InfoFormat("Leave - result length:{0}", json.Length);
            return new MemoryStream(Encoding.UTF8.GetBytes(json));
        }
        /// <summary>
        /// Follows the same per-handle pattern as GetFile. Any id whose delete throws or returns
        /// null is reported with del_flag "false".
        /// </summary>
        public MemoryStream DeleteFile(uint[] handleIdList)
        {
            LOG.InfoFormat("Enter");
            MTPWrapper wrapper = new MTPWrapper();

            if (wrapper.Init() == false)
            {
                LOG.InfoFormat("Leave - Init() is false");
                return CreateErrorStatus(1u);
            }

            List<DeleteFile> deleteFileList = new List<DeleteFile>();

            foreach (uint handleId in handleIdList)
            {
                DeleteFile deleteFile = null;
                try
                {
                    deleteFile = wrapper.DeleteFile(handleId);
                }
                catch (Exception)
                {
                    deleteFile = null;
                }
                if (deleteFile == null)
                {
                    deleteFile = new DeleteFile();
                    deleteFile.del_flag = "false";
                    deleteFile.handle_id = handleId;
                }
                deleteFileList.Add(deleteFile);

            }

            string json = JsonConvert.SerializeObject(deleteFileList);
            LOG.InfoFormat("Leave - result length:{0}", json.Length);
            return new MemoryStream(Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// Mirrors GetFileList, with code 2 for a null list. storage_id is dropped from the output
        /// because it carries no DataMember.
        /// </summary>
        public MemoryStream GetSelectedFileList()
        {
            LOG.InfoFormat("Enter");
            MTPWrapper wrapper = new MTPWrapper();

            if (wrapper.Init() == false)
            {
                LOG.InfoFormat("Leave - Init() is false");
                return CreateErrorStatus(1u);
            }

            List<SelectedFileInfo> selectedFileInfoList = wrapper.GetSelectedFileInfoList();

            if (selectedFileInfoList == null)
            {
                LOG.InfoFormat("Leave - selectedfileInfoList is null");
                return CreateErrorStatus(2u);
            }
            MemoryStream stream = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<SelectedFileInfo>));
            ser.WriteObject(stream, selectedFileInfoList);
            stream.Position = 0;
            LOG.InfoFormat("Leave");

            return stream;
        }

        /// <summary>
        /// Unlike the other batch methods, this one has no per-handle try. An exception from the
        /// wrapper ends the whole call in Execute's catch. Null results are skipped, so the output
        /// can be shorter than the id list and its positions need not match the ids.
        /// </summary>
        public MemoryStream GetFileInfo(uint[] handleIdList)
        {
            LOG.InfoFormat("Enter");
            MTPWrapper wrapper = new MTPWrapper();

            if (wrapper.Init() == false)
            {
                LOG.InfoFormat("Leave - Init() is false");
                return CreateErrorStatus(1u);
            }

            List<ObjectInfo> objectInfoList = new List<ObjectInfo>();

            foreach (uint handleId in handleIdList)
            {
                ObjectInfo info = wrapper.GetFileInfo(handleId);
                if (info != null)
                    objectInfoList.Add(info);
            }

            string json = JsonConvert.SerializeObject(objectInfoList);
            LOG.InfoFormat("Leave - result length:{0}", json.Length);
            return new MemoryStream(Encoding.UTF8.GetBytes(json));
        }

        public MemoryStream GetThumbnail(uint[] handleIdList,uint forceSize = 0)
        {
            // A null id list makes string.Join throw before any device access.
            LOG.InfoFormat("Enter - handleIdList:[{0}], forceSize:{1}",
                string.Join<uint>(", ",handleIdList) ,forceSize);
            MTPWrapper wrapper = new MTPWrapper();
            if (wrapper.Init() == false)
            {
                return CreateErrorStatus(1u);
            }

            List<ImageFile> bitmapDataList = new List<ImageFile>();

            foreach (uint handleId in handleIdList)
            {
                // A thumbnail that throws or comes back null becomes a placeholder carrying only
                // its handle_id, so every requested id appears once.
                ImageFile imageFile = null;
                try
                {
                    imageFile = wrapper.GetThumbnail(handleId,forceSize);
                }
                catch (Exception)
                {
                    imageFile = null;
                }
                if (imageFile == null)
                {
                    imageFile = new ImageFile();
                    imageFile.handle_id = handleId;
                }
                bitmapDataList.Add(imageFile);
            }

            string json = JsonConvert.SerializeObject(bitmapDataList);
            LOG.InfoFormat("Leave - result length:{0}", json.Length);
            return new MemoryStream(Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// Only error_code is set, so error_detail is serialized as null.
        /// </summary>
        private MemoryStream CreateErrorStatus(uint errorCode)
        {
            ErrorStatus errorStatus = new ErrorStatus();
            errorStatus.error_code = errorCode;
            MemoryStream stream = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ErrorStatus));
            ser.WriteObject(stream, errorStatus);
            stream.Position = 0;

            return stream;
        }

    }

}
