/*
 * Options classes for the CommandLineParser verbs. GetFileSubOptions carries the -p JSON string
 * that Execute deserializes for every verb that takes handle ids.
 */
using CommandLine;
using CommandLine.Text;
using log4net;

namespace MTPFetcher
{
    internal class GetFileListSubOptions
    {
    }

    internal class GetFileSubOptions
    {
        [Option('p', "param", HelpText = "GetFile command parameter")]
        public string Param { get; set; }

        [Option('o', "output", HelpText = "output bitmap file")]
        public bool OutputFile { get; set; }
    }
}
