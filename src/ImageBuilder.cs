/*
 * Reads firmware images from raw binary or Intel HEX and writes Intel HEX back out. Read places
 * bytes into a 0xFF-filled window and trims it after the highest byte set. Feature summarises an
 * image with Crc16 values over 4096-byte groups. Hex splits segments into data records of at most
 * 16 bytes through Record, adding extended linear address records as needed.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ch592FirmwareTool {
    /// <summary>
    /// Start is the window start passed to Read, and Data runs from there to the highest byte read.
    /// </summary>
    internal sealed class FirmwareImage {
        internal int Start;
        internal byte[] Data;
    }

    internal sealed class HexSegment {
        internal readonly int Start; internal readonly byte[] Data;
        internal HexSegment(int start,byte[] data){ Start=start; Data=data; }
    }

    internal static class ImageBuilder {
        /// <summary>
        /// Bitwise reflected CRC that starts at 0xFFFF, shifts right once per bit, XORs 0xA001 when
        /// the bit shifted out was set, and applies no final XOR.
        /// </summary>
        internal static ushort Crc16(byte[] bytes,int offset,int count){
            ushort crc=0xFFFF;
            for(int i=offset;i<offset+count;i++){ crc^=bytes[i]; for(int b=0;b<8;b++) crc=(ushort)((crc&1)!=0?(crc>>1)^0xA001:crc>>1); }
            return crc;
        }

        /// <summary>
        /// The 256-byte block the boot checks: header CRC, group count, one CRC per 4096-byte group
        /// of the APP, and the APP length in the last four bytes; the rest is 0xFF.
        /// </summary>
        internal static byte[] Feature(FirmwareImage image){
            byte[] f=new byte[256]; Array.Fill(f,(byte)0xFF);
            // Example: 5000 bytes gives (5000+4095)/4096 = 2 groups, one of 4096 bytes and one of
            // 904 bytes.
            int length=image.Data.Length, groups=(length+4095)/4096;
            f[2]=(byte)groups;
            for(int g=0;g<groups;g++) BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(3+g*2),Crc16(image.Data,g*4096,Math.Min(4096,length-g*4096)));
            BinaryPrimitives.WriteInt32LittleEndian(f.AsSpan(252),length);
            // The header CRC covers all 256 bytes with its own two bytes zeroed first, and is then
            // stored there little-endian.
            f[0]=0; f[1]=0; BinaryPrimitives.WriteUInt16LittleEndian(f,Crc16(f,0,f.Length));
            return f;
        }

        internal static string Hex(IEnumerable<HexSegment> segments){
            StringBuilder sb=new StringBuilder(); int upper=0;
            foreach(HexSegment s in segments){
                for(int pos=0;pos<s.Data.Length;){
                    int address=s.Start+pos;
                    // upper starts at 0, so segments below 0x10000 get no type-4 record; a new one
                    // is written whenever the top 16 address bits change, including between
                    // segments.
                    if(address>>16!=upper){ upper=address>>16; Record(sb,0,4,new byte[]{(byte)(upper>>8),(byte)upper},0,2); }
                    // No record crosses a 64 KiB boundary: at address 0xFFF8 only 8 bytes are
                    // written before the next type-4 record.
                    int n=Math.Min(Math.Min(16,s.Data.Length-pos),0x10000-(address&0xFFFF));
                    Record(sb,address&0xFFFF,0,s.Data,pos,n); pos+=n;
                }
            }
            return sb.Append(":00000001FF\r\n").ToString();
        }

        private static void Record(StringBuilder sb,int offset,int type,byte[] data,int index,int count){
            // The checksum is the two's complement of the byte sum; adding the unmasked offset
            // still gives the right low byte modulo 256.
            int sum=count+(offset>>8)+offset+type;
            sb.Append(':').Append(count.ToString("X2")).Append(offset.ToString("X4")).Append(type.ToString("X2"));
            for(int i=index;i<index+count;i++){ sb.Append(data[i].ToString("X2")); sum+=data[i]; }
            sb.Append(((-sum)&0xFF).ToString("X2")).Append("\r\n");
        }

        /// <summary>
        /// Reads a .bin file as the bytes at start, any other file as Intel HEX, into an image of
        /// the window [start, start+size) running up to the highest byte read, gaps 0xFF.
        /// </summary>
        internal static FirmwareImage Read(string path,int start,int size){
            byte[] buffer=new byte[size]; Array.Fill(buffer,(byte)0xFF); int end=0;
            if(Path.GetExtension(path).Equals(".bin",StringComparison.OrdinalIgnoreCase)){
                byte[] bin=File.ReadAllBytes(path);
                if(bin.Length>size) throw new InvalidDataException(path+": "+bin.Length+" bytes do not fit in 0x"+size.ToString("X")+" bytes at 0x"+start.ToString("X"));
                bin.CopyTo(buffer,0); end=bin.Length;
            } else {
                // based holds the base from the last type-2 record (shifted by 4) or type-4 record
                // (shifted by 16).
                string[] lines=File.ReadAllLines(path); int based=0;
                for(int l=0;l<lines.Length;l++){
                    string line=lines[l].Trim(); if(line.Length==0) continue;
                    string where=path+": line "+(l+1)+": ";
                    byte[] r;
                    if(line.Length<11 || line[0]!=':') throw new InvalidDataException(where+"malformed record");
                    try{ r=Convert.FromHexString(line.AsSpan(1)); } catch(FormatException){ throw new InvalidDataException(where+"malformed record"); }
                    // r[0] is the data count; the 5 extra bytes are the count, two offset bytes,
                    // the type and the checksum.
                    if(r.Length!=r[0]+5) throw new InvalidDataException(where+"record length does not match its count");
                    int sum=0; foreach(byte b in r) sum+=b;
                    // A valid record, checksum byte included, sums to zero modulo 256.
                    if((sum&0xFF)!=0) throw new InvalidDataException(where+"bad checksum");
                    int offset=(r[1]<<8)|r[2], type=r[3];
                    // Lines after the end-of-file record are never read.
                    if(type==1) break;
                    if(type==2 || type==4){ if(r[0]!=2) throw new InvalidDataException(where+"malformed record"); based=((r[4]<<8)|r[5])<<(type==2?4:16); continue; }
                    if(type==3 || type==5) continue;
                    if(type!=0) throw new InvalidDataException(where+"unknown record type "+type);
                    for(int i=0;i<r[0];i++){
                        long address=(long)based+offset+i;
                        // Every data byte must fall inside the window, or the whole file is
                        // rejected.
                        if(address<start || address>=(long)start+size) throw new InvalidDataException(where+"address 0x"+address.ToString("X")+" outside 0x"+start.ToString("X")+"-0x"+((long)start+size-1).ToString("X"));
                        buffer[address-start]=r[4+i]; end=Math.Max(end,(int)(address-start)+1);
                    }
                }
            }
            // An empty .bin, or a HEX file without data records, is rejected here.
            if(end==0) throw new InvalidDataException(path+": no data");
            // The slice copies only the first end bytes, so trailing window space is dropped while
            // any 0xFF gaps before end remain.
            FirmwareImage image=new FirmwareImage(); image.Start=start; image.Data=buffer[..end];
            return image;
        }
    }
}
