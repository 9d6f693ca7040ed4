/*
 * Defines the data contracts that the fetcher serializes to JSON: per-file delete results, file
 * listings, selected-file listings with a config file name, and error status. Every field marked
 * DataMember is written under its own field name. The same types are also passed to Newtonsoft,
 * which honours these attributes.
 */
using System.IO;
using WpdMtpLib;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace MTPFetcher
{
    [DataContract()]
    public class DeleteFile
    {
        [DataMember()]
        internal uint handle_id;

        [DataMember()]
        internal string del_flag;

    }

    [DataContract()]
    public class FileInfo
    {
        [DataMember()]
        internal string file_name;

        [DataMember()]
        internal long file_size;

        [DataMember()]
        internal long date_modified;

        [DataMember()]
        internal uint handle_id;

    }

    [DataContract()]
    public class SelectedFileInfo
    {
        [DataMember()]
        internal string file_name;

        [DataMember()]
        internal long file_size;

        [DataMember()]
        internal long date_modified;

        [DataMember()]
        internal uint handle_id;

        /// <summary>
        /// This is the extra field that sets a selected-file entry apart from a FileInfo entry.
        /// </summary>
        [DataMember()]
        internal string config_file;

        /// <summary>
        /// storage_id has no DataMember, so GetSelectedFileList leaves it out of the JSON it
        /// returns.
        /// </summary>
        internal uint storage_id;

    }

    [DataContract()]
    public class ErrorStatus
    {
        [DataMember()]
        internal uint error_code;

        [DataMember()]
        internal string error_detail;
    }
}
