/*
 * Runs a fixed sequence of checks against ImageBuilder and BatchRunner inside a new temporary
 * folder, then writes a text report and returns 0 on success or 1 on failure. The checksum,
 * per-block header and HEX write-then-read checks come first. A series of batch runs follows, all
 * sharing one BOOT/APP/OUTPUT tree, and each step changes the files the previous step left, so the
 * steps must stay in order. The first false check throws, the rest are skipped, and the catch
 * writes the error and the folder path to the report.
 */
using System;
using System.IO;
using System.Text;

namespace Ch592FirmwareTool {
    internal static class SelfTests {
        /// <summary>
        /// Throws with the description as the message, so the first false condition ends Run and
        /// names the failing check in the report.
        /// </summary>
        private static void Check(bool condition, string description) {
            if (!condition) throw new Exception(description);
        }

        /// <summary>
        /// Bitwise CRC used to cross-check ImageBuilder: it starts at 0xFFFF, shifts right, and
        /// XORs in the reflected polynomial 0xA001 whenever the bit dropped is 1; there is no final
        /// XOR.
        /// </summary>
        private static ushort ReferenceCrc(byte[] bytes,int offset,int count){
            int crc=0xFFFF;
            for(int i=offset;i<offset+count;i++){
                crc^=bytes[i];
                for(int b=0;b<8;b++) crc=(crc&1)!=0?(crc>>1)^0xA001:(crc>>1);
            }
            return unchecked((ushort)crc);
        }

        internal static int Run(string report){
            // The GUID suffix keeps repeated runs apart. The folder is never deleted, and its path
            // goes into the report for inspection.
            string root=Path.Combine(Path.GetTempPath(),"ch592_exe_test_"+Guid.NewGuid().ToString("N"));
            StringBuilder sb=new StringBuilder();
            try{
                Directory.CreateDirectory(root);
                byte[] digits=Encoding.ASCII.GetBytes("123456789");
                // 19255 is 0x4B37, the well-known check value for this CRC over the ASCII digits 1
                // to 9.
                Check(ImageBuilder.Crc16(digits,0,digits.Length)==19255,"CRC standard vector");
                byte[] app=new byte[70001];
                // Multiplying by the odd number 37 makes the pattern repeat only every 256 bytes,
                // so a shifted or dropped byte fails the comparison.
                for(int i=0;i<app.Length;i++) app[i]=(byte)(i*37+11);
                FirmwareImage image=new FirmwareImage();
                image.Start=0x4000; image.Data=app;
                byte[] feature=ImageBuilder.Feature(image);
                // 70001 bytes make 18 groups of 4096, and the last group holds only 369 bytes.
                // Group g's CRC is read little-endian at offset 3 + 2g.
                for(int g=0;g<(app.Length+4095)/4096;g++) Check(BitConverter.ToUInt16(feature,3+g*2)==ReferenceCrc(app,g*4096,Math.Min(4096,app.Length-g*4096)),"APP group CRC");
                // The header CRC covers the whole feature with its own two bytes zeroed, so they
                // are cleared before recomputing.
                ushort stored=BitConverter.ToUInt16(feature,0); feature[0]=0; feature[1]=0; Check(stored==ReferenceCrc(feature,0,feature.Length),"Feature CRC");
                string hexPath=Path.Combine(root,"roundtrip.hex");
                // Data starting at 0x4000 runs past 0x10000, so the HEX text must cross a 64KB
                // boundary and the reader must follow it.
                File.WriteAllText(hexPath,ImageBuilder.Hex(new HexSegment[]{new HexSegment(image.Start,image.Data)}),Encoding.ASCII);
                FirmwareImage parsed=ImageBuilder.Read(hexPath,0x4000,0x56000);
                Check(parsed.Data.Length==app.Length,"HEX window roundtrip length");
                for(int i=0;i<app.Length;i++) Check(parsed.Data[i]==app[i],"HEX window roundtrip byte");
                sb.AppendLine("PASS CRC reference, 256B feature and HEX roundtrip across 64KB.");

                string batch=Path.Combine(root,"batch"); string boot=Path.Combine(batch,"BOOT"); string apps=Path.Combine(batch,"APP"); string output=Path.Combine(batch,"OUTPUT");
                Directory.CreateDirectory(boot); Directory.CreateDirectory(apps); Directory.CreateDirectory(output);
                File.WriteAllBytes(Path.Combine(boot,"boot.bin"),new byte[]{1,2,3,4});
                File.WriteAllBytes(Path.Combine(apps,"GOOD.bin"),app);
                // Seeds an output with no matching APP and a stale ERR.txt, to see which files the
                // batch clears.
                File.WriteAllText(Path.Combine(output,"FW_ORPHAN.hex"),"KEEP"); File.WriteAllText(Path.Combine(output,"ERR.txt"),"OLD");
                BatchSummary good=BatchRunner.Run(batch,null);
                Check(!good.HasErrors && good.Success==1 && File.Exists(Path.Combine(output,"FW_GOOD.hex")),"Successful batch");
                Check(!File.Exists(Path.Combine(output,"ERR.txt")) && File.ReadAllText(Path.Combine(output,"FW_ORPHAN.hex"))=="KEEP","Clear ERR only; preserve unrelated output");
                // This text holds only an end-of-file record, so it yields no data and must fail.
                // The stale FW_BAD.hex checks that a failed APP's old output is removed.
                File.WriteAllText(Path.Combine(apps,"BAD.hex"),":00000001FE"); File.WriteAllText(Path.Combine(output,"FW_BAD.hex"),"STALE");
                BatchSummary mixed=BatchRunner.Run(batch,null);
                Check(mixed.Success==1 && mixed.Failed==1 && !File.Exists(Path.Combine(output,"FW_BAD.hex")),"Only corresponding failed APP removed");
                Check(File.Exists(Path.Combine(output,"FW_GOOD.hex")) && File.Exists(Path.Combine(output,"ERR.txt")),"Continue after APP failure");
                Check(File.ReadAllText(Path.Combine(output,"FW_ORPHAN.hex"))=="KEEP","Unrelated output preserved after failure");
                sb.AppendLine("PASS per-APP cleanup, continuation, ERR creation/removal and unrelated-output preservation.");

                string extra=Path.Combine(boot,"extra.bin"); File.WriteAllBytes(extra,new byte[]{1});
                // A second BOOT file must abort the run before any APP is processed, leaving
                // earlier outputs byte-for-byte unchanged.
                string before=File.ReadAllText(Path.Combine(output,"FW_GOOD.hex")); BatchSummary bootCount=BatchRunner.Run(batch,null);
                Check(bootCount.HasErrors && bootCount.Success==0 && File.ReadAllText(Path.Combine(output,"FW_GOOD.hex"))==before,"BOOT count failure preserves output");
                // An empty boot.bin must fail to parse with the same effect on output.
                File.Delete(extra); File.WriteAllText(Path.Combine(boot,"boot.bin"),""); BatchSummary bootParse=BatchRunner.Run(batch,null);
                Check(bootParse.HasErrors && File.ReadAllText(Path.Combine(output,"FW_GOOD.hex"))==before,"BOOT parse failure preserves output");
                File.WriteAllBytes(Path.Combine(boot,"boot.bin"),new byte[]{1,2,3,4});
                // DUP.bin and DUP.hex both map to FW_DUP.hex. Both must fail while GOOD.bin still
                // succeeds, giving 1 success and 2 failures.
                File.Delete(Path.Combine(apps,"BAD.hex")); string bin=Path.Combine(apps,"DUP.bin"); File.WriteAllBytes(bin,new byte[]{1});
                string hex=Path.Combine(apps,"DUP.hex"); File.WriteAllText(hex,ImageBuilder.Hex(new HexSegment[]{new HexSegment(0x4000,new byte[]{2})}),Encoding.ASCII);
                File.WriteAllText(Path.Combine(output,"FW_DUP.hex"),"PRESERVE"); BatchSummary dup=BatchRunner.Run(batch,null);
                Check(dup.Success==1 && dup.Failed==2 && File.ReadAllText(Path.Combine(output,"FW_DUP.hex"))=="PRESERVE","Name collision cannot overwrite ambiguous output");
                sb.AppendLine("PASS BOOT count/parse failure and same-name HEX/BIN collision handling.");
                // UTF8Encoding(true) writes a byte-order mark at the start of the report.
                sb.AppendLine("ALL TESTS PASSED"); sb.AppendLine("Artifacts: "+root); File.WriteAllText(report,sb.ToString(),new UTF8Encoding(true)); return 0;
            } catch(Exception ex){ sb.AppendLine("FAILED: "+ex); sb.AppendLine("Artifacts: "+root); try{File.WriteAllText(report,sb.ToString(),new UTF8Encoding(true));}catch{} return 1; }
        }
    }
}
