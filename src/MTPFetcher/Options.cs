using CommandLine;
using CommandLine.Text;
using System.Linq;

namespace MTPFetcher
{
    class Options
    {
        [VerbOption("getfilelist", HelpText = "Get file list from smart phone.")]
        public GetFileListSubOptions GetFileListVerb { get; set; }

        [VerbOption("getfile", HelpText = "Get file from smart phone.")]
        public GetFileSubOptions GetFileVerb { get; set; }

        [VerbOption("deletefile", HelpText = "delete file from smart phone.")]
        public GetFileSubOptions DeleteFileVerb { get; set; }

        [VerbOption("getselectedfilelist", HelpText = "Get file list which user selected from smart phone.")]
        public GetFileListSubOptions GetSelectedFileListVerb { get; set; }

        [VerbOption("getthumbnail", HelpText = "Get thumbnail from smart phone.")]
        public GetFileSubOptions GetThumbnailVerb { get; set; }

        [VerbOption("getfileinfo", HelpText = "Get file information from smart phone.")]
        public GetFileSubOptions GetFileInfoVerb { get; set; }

        [ParserState]
        public IParserState LastParserState { get; set; }

        [HelpOption]
        public string GetUsage()
        {
            return HelpText.AutoBuild(this,
                (HelpText current) => HelpText.DefaultParsingErrorsHandler(this, current));
        }
    }
}
