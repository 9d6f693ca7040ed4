/*
 * Entry point that runs MTPFetcher.Execute on the command-line arguments, reads the returned
 * stream to the end and prints it to the console.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

using WpdMtpLib;
using Newtonsoft.Json;
using log4net;
using System.Reflection;
using System.IO;

namespace MTPFetcher
{
    public class Program
    {
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void Main(string[] args)
        {
            MTPFetcher fetcher = new MTPFetcher();
            StreamReader retVal = new StreamReader(fetcher.Execute(args));
            // Set before writing, so file names from the device with non-ASCII characters are
            // printed as UTF-8.
            Console.OutputEncoding = Encoding.UTF8;
            Console.Out.WriteLine(retVal.ReadToEnd());
            retVal.Close();
        }

    }
}
