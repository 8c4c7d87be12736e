/*
 * With --selftest, runs SelfTests.Run, writing its report to the second argument or to
 * selftest_report.txt and printing it. Otherwise it runs the batch on the given folder or the
 * current directory, and exits with 1 when any error occurred.
 */
using System;
using System.IO;

namespace Ch592FirmwareTool {
    internal static class Program {
        internal static int Main(string[] args){
            if(args.Length>0 && args[0]=="--selftest"){
                string report=args.Length>1?args[1]:"selftest_report.txt";
                int code=SelfTests.Run(report);
                if(File.Exists(report)) Console.Write(File.ReadAllText(report));
                return code;
            }
            BatchSummary summary=BatchRunner.Run(args.Length>0?args[0]:Directory.GetCurrentDirectory(),Console.WriteLine);
            Console.WriteLine("Success: "+summary.Success+", Failed: "+summary.Failed);
            return summary.HasErrors?1:0;
        }
    }
}
