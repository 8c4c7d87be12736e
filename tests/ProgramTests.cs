/*
 * xUnit tests that drive the tool through Program.Main and ImageBuilder, each in a fresh temporary
 * folder. They cover the self-test, a full batch run checked by reading its output back, and the
 * rejections in Read.
 */
using System;
using System.IO;
using Xunit;

namespace Ch592FirmwareTool {
    public class ProgramTests {
        private static string NewFolder(){
            string root=Path.Combine(Path.GetTempPath(),"ch592_tests_"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root); return root;
        }

        [Fact]
        public void SelfTestPasses(){
            string report=Path.Combine(NewFolder(),"report.txt");
            Assert.Equal(0,Program.Main(new[]{"--selftest",report}));
            Assert.Contains("ALL TESTS PASSED",File.ReadAllText(report));
        }

        [Fact]
        public void BatchWritesBootFeatureAndAppPerApp(){
            string root=NewFolder(); Directory.CreateDirectory(Path.Combine(root,"BOOT")); Directory.CreateDirectory(Path.Combine(root,"APP"));
            byte[] boot={0xB0,0x07,0x01}, binApp=new byte[5000], hexApp={9,8,7};
            for(int i=0;i<binApp.Length;i++) binApp[i]=(byte)(i*37);
            File.WriteAllText(Path.Combine(root,"BOOT","boot.hex"),ImageBuilder.Hex(new[]{new HexSegment(0,boot)}));
            File.WriteAllBytes(Path.Combine(root,"APP","A.bin"),binApp);
            File.WriteAllText(Path.Combine(root,"APP","B.hex"),ImageBuilder.Hex(new[]{new HexSegment(0x4000,hexApp)}));
            Assert.Equal(0,Program.Main(new[]{root}));
            foreach((string name,byte[] app) in new[]{("A",binApp),("B",hexApp)}){
                // The window from 0 to 0x5A000 covers BOOT, the feature block at 0x3F00, and the
                // APP from 0x4000 up to 0x4000+0x56000.
                byte[] data=ImageBuilder.Read(Path.Combine(root,"OUTPUT","FW_"+name+".hex"),0,0x5A000).Data;
                Assert.Equal(boot,data[..3]);
                Assert.Equal(ImageBuilder.Feature(new FirmwareImage{Start=0x4000,Data=app}),data[0x3F00..0x4000]);
                // Read stops at the last APP byte, so the slice from 0x4000 equals the APP
                // exactly; the 5000-byte A.bin spans two CRC groups.
                Assert.Equal(app,data[0x4000..]);
            }
            Assert.False(File.Exists(Path.Combine(root,"OUTPUT","ERR.txt")));
        }

        /// <summary>
        /// Example: :0100000001FF holds one data byte 01 at offset 0 with checksum FF; its bytes
        /// sum to 0x101, which is not zero modulo 256. Each case reads into a 16-byte window at
        /// 0x10, so the 17 bytes of big.bin do not fit and the 0x10000 address in high.hex falls
        /// outside.
        /// </summary>
        [Theory]
        [InlineData("bad.hex",":0100000001FF","bad checksum")]
        [InlineData("short.hex",":0200000001FD","record length")]
        [InlineData("text.hex","hello","malformed record")]
        [InlineData("type.hex",":0100000601F8","unknown record type")]
        [InlineData("high.hex",":020000040001F9\n:0100000001FE","outside")]
        [InlineData("big.bin","0123456789ABCDEF!","do not fit")]
        public void ReadRejectsBadInputNamingFile(string name,string text,string reason){
            string path=Path.Combine(NewFolder(),name); File.WriteAllText(path,text);
            InvalidDataException ex=Assert.Throws<InvalidDataException>(()=>ImageBuilder.Read(path,0x10,0x10));
            // Each message must name both the file path and the reason.
            Assert.Contains(path,ex.Message); Assert.Contains(reason,ex.Message);
        }
    }
}
