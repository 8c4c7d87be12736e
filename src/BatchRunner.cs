/*
 * Combines a folder's BOOT image with each APP image into one Intel HEX file per APP under OUTPUT.
 * Run reads the single BOOT image first. For each APP it reads the image, builds its feature block
 * and writes BOOT, block and APP as three segments. Every error is logged as it happens and
 * collected into OUTPUT/ERR.txt at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Ch592FirmwareTool {
    internal sealed class BatchSummary {
        internal int Success, Failed;
        internal bool HasErrors;
    }

    internal static class BatchRunner {
        private static string[] Images(string folder){
            // Only files directly in the folder count, and the extension match ignores case;
            // ordinal sorting fixes the order of processing and of errors.
            return Directory.GetFiles(folder).Where(f=>Path.GetExtension(f).ToLowerInvariant() is ".bin" or ".hex").OrderBy(f=>f,StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Builds OUTPUT/FW_name.hex from the one BOOT image and each APP image. A BOOT error ends
        /// the run before any output changes; an APP error removes only that APP's output.
        /// </summary>
        internal static BatchSummary Run(string folder,Action<string> log){
            string bootDir=Path.Combine(folder,"BOOT"), appDir=Path.Combine(folder,"APP"), output=Path.Combine(folder,"OUTPUT"), errPath=Path.Combine(output,"ERR.txt");
            Directory.CreateDirectory(bootDir); Directory.CreateDirectory(appDir); Directory.CreateDirectory(output);
            // Any ERR.txt from an earlier run is removed, so one exists afterwards only if this
            // run had errors.
            File.Delete(errPath);
            BatchSummary summary=new BatchSummary(); List<string> errors=new List<string>();
            void Error(string line){ errors.Add(line); log?.Invoke(line); }
            string[] boots=Images(bootDir); FirmwareImage boot=null;
            // With zero or several BOOT files no APP is processed; the BOOT image must fit below
            // 0x3F00, where the feature block is written.
            if(boots.Length!=1) Error(bootDir+": expected exactly one .bin or .hex file, found "+boots.Length);
            else try{ boot=ImageBuilder.Read(boots[0],0,0x3F00); } catch(Exception ex){ Error(ex.Message); }
            if(boot!=null){
                // Output names are compared ignoring case, so A.bin and a.hex both map to FW_A.hex
                // and fall into one group.
                foreach(IGrouping<string,string> group in Images(appDir).GroupBy(f=>"FW_"+Path.GetFileNameWithoutExtension(f)+".hex",StringComparer.OrdinalIgnoreCase)){
                    string target=Path.Combine(output,group.Key);
                    // Two APP files for one output: neither may overwrite it, so it stays as it is.
                    if(group.Count()>1){ foreach(string f in group){ summary.Failed++; Error(f+": "+string.Join(" and ",group.Select(Path.GetFileName))+" both make "+group.Key); } continue; }
                    try{
                        FirmwareImage app=ImageBuilder.Read(group.First(),0x4000,0x56000);
                        File.WriteAllText(target,ImageBuilder.Hex(new HexSegment[]{new HexSegment(boot.Start,boot.Data),new HexSegment(0x3F00,ImageBuilder.Feature(app)),new HexSegment(app.Start,app.Data)}),Encoding.ASCII);
                        summary.Success++;
                    } catch(Exception ex){ summary.Failed++; File.Delete(target); Error(ex.Message); }
                }
            }
            summary.HasErrors=errors.Count>0;
            if(summary.HasErrors) File.WriteAllLines(errPath,errors);
            return summary;
        }
    }
}
