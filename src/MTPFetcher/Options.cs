/*
 * Declares the command-line verbs for the CommandLine parser; each nested class binds a verb name
 * to either the list options or the single-file options.
 */
using System;
using CommandLine;
using CommandLine.Text;
using System.Linq;

namespace MTPFetcher
{
    class Options
    {
        [Verb("getfilelist", HelpText = "Get file list from smart phone.")]
        public class GetFileListVerb : GetFileListSubOptions { }

        [Verb("getfile", HelpText = "Get file from smart phone.")]
        public class GetFileVerb : GetFileSubOptions { }

        [Verb("deletefile", HelpText = "delete file from smart phone.")]
        public class DeleteFileVerb : GetFileSubOptions { }

        [Verb("getselectedfilelist", HelpText = "Get file list which user selected from smart phone.")]
        public class GetSelectedFileListVerb : GetFileListSubOptions { }

        [Verb("getthumbnail", HelpText = "Get thumbnail from smart phone.")]
        public class GetThumbnailVerb : GetFileSubOptions { }

        [Verb("getfileinfo", HelpText = "Get file information from smart phone.")]
        public class GetFileInfoVerb : GetFileSubOptions { }

        /// <summary>
        /// GetNestedTypes without binding flags returns only public nested types, so a new verb
        /// class must be public to be registered.
        /// </summary>
        public static readonly Type[] Verbs = typeof(Options).GetNestedTypes();
    }
}
