// Stand-in for the USB UHF reader maker's SDK (ReaderB), which drives a device that is not on this
// machine. It simulates one reader and the tags in front of its antenna, with only the members that
// DesktopReaderService calls. The field is the text file named by READERB_FIELD, one tag a line:
// EPC in hex, TID in hex, and optionally the word "locked". The file is read at each call, so tags
// can be placed, removed or added while the program runs. Without READERB_FIELD no reader answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ReaderB
{
    public static class StaticClassReaderB
    {
        const int NoReader = 0x30, NoTag = 0xFB, TagError = 0xFC;
        const int MemoryOverrun = 0x03, MemoryLocked = 0x04;

        static string FieldPath { get { return Environment.GetEnvironmentVariable("READERB_FIELD"); } }

        public static int OpenComPort(int port, ref byte comAdr, byte baud, ref int frmHandle)
        {
            if (string.IsNullOrEmpty(FieldPath)) return NoReader;
            comAdr = 0x00;
            frmHandle = port;
            return 0;
        }

        public static int CloseSpecComPort(int frmHandle) { return 0; }

        public static int GetReaderInformation(ref byte comAdr, byte[] version, ref byte readerType, byte[] protocol, ref byte scanTime, ref byte dmaxFre, ref byte powerDbm, ref byte safety, int frmHandle)
        {
            version[0] = 3; version[1] = 7;
            readerType = 0x09;
            protocol[0] = 0x00; protocol[1] = 0x02;
            scanTime = 10;
            dmaxFre = 0x3E;
            powerDbm = 30;
            return 0;
        }

        /// <summary>
        /// With tidFlag 0 each tag answers with a length byte and its EPC. With tidFlag 1 it answers
        /// with lenTid TID words from word adrTid, and a tag whose TID is shorter stays silent.
        /// </summary>
        public static int Inventory_G2(ref byte comAdr, byte adrTid, byte lenTid, byte tidFlag, byte[] data, ref int dataLength, ref int toRead, int frmHandle)
        {
            dataLength = 0;
            toRead = 0;
            foreach (var tag in ReadField())
            {
                var answer = tidFlag == 0 ? tag.Epc : Words(tag.Tid, adrTid, lenTid);
                if (answer == null) continue;
                data[dataLength++] = (byte)answer.Length;
                Array.Copy(answer, 0, data, dataLength, answer.Length);
                dataLength += answer.Length;
                toRead++;
            }
            return toRead > 0 ? 1 : NoTag;
        }

        public static int ReadCard_G2(ref byte comAdr, byte[] epc, byte memoryBank, byte wordPointer, byte wordCount, byte[] password, byte maskAddress, byte maskLength, byte maskFlag, byte[] data, byte epcLength, ref int errorCode, int frmHandle)
        {
            var tag = ReadField().FirstOrDefault(t => t.Epc.SequenceEqual(epc.Take(epcLength)));
            if (tag == null) return NoTag;
            byte[] memory;
            if (memoryBank == 1)
            {
                // Word 0 is the stored CRC, not simulated; word 1 is the PC word, whose top five
                // bits give the EPC length in words, then the EPC itself.
                var pc = (tag.Epc.Length / 2) << 11;
                memory = new byte[] { 0, 0, (byte)(pc >> 8), (byte)pc }.Concat(tag.Epc).ToArray();
            }
            else memory = memoryBank == 2 ? tag.Tid : new byte[0];
            var words = Words(memory, wordPointer, wordCount);
            if (words == null)
            {
                errorCode = MemoryOverrun;
                return TagError;
            }
            Array.Copy(words, data, words.Length);
            return 0;
        }

        public static int WriteEPC_G2(ref byte comAdr, byte[] password, byte[] newEpc, byte newEpcLength, ref int errorCode, int frmHandle)
        {
            var tag = ReadField().FirstOrDefault();
            if (tag == null) return NoTag;
            if (tag.Locked)
            {
                errorCode = MemoryLocked;
                return TagError;
            }
            var lines = File.ReadAllLines(FieldPath);
            lines[tag.Line] = Hex(newEpc.Take(newEpcLength)) + " " + Hex(tag.Tid);
            File.WriteAllLines(FieldPath, lines);
            return 0;
        }

        sealed class Tag
        {
            public int Line;
            public byte[] Epc, Tid;
            public bool Locked;
        }

        static List<Tag> ReadField()
        {
            var tags = new List<Tag>();
            var lines = File.ReadAllLines(FieldPath);
            for (var i = 0; i < lines.Length; i++)
            {
                var parts = lines[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                tags.Add(new Tag { Line = i, Epc = Bytes(parts[0]), Tid = Bytes(parts[1]), Locked = parts.Skip(2).Contains("locked", StringComparer.OrdinalIgnoreCase) });
            }
            return tags;
        }

        static byte[] Words(byte[] memory, int wordPointer, int wordCount)
        {
            return (wordPointer + wordCount) * 2 > memory.Length ? null : memory.Skip(wordPointer * 2).Take(wordCount * 2).ToArray();
        }

        static byte[] Bytes(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        static string Hex(IEnumerable<byte> bytes) { return string.Concat(bytes.Select(b => b.ToString("X2"))); }
    }
}
