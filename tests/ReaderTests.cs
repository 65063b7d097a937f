/*
 * Drives DesktopReaderService against the ReaderB field file that Field.Place writes and points
 * READERB_FIELD at. It checks port names, the error when no reader answers, inventory of EPC, PC
 * word and TID, an EPC written and read back, and a locked tag refusing the write.
 */
using System;
using System.Linq;
using Peldevik.RfidProgrammer.Services;
using Xunit;

namespace Peldevik.RfidProgrammer.Tests
{
    public class ReaderTests
    {
        const string Tid = "E2801160200074CF085C0A2B";

        [Fact]
        public void ConnectRefusesPortNamesOtherThanCom()
        {
            using (var reader = new DesktopReaderService())
            {
                // None of these is COM followed by digits alone, and each must fail with the same
                // message.
                foreach (var port in new[] { "", "/dev/ttyS0", "COM", "COM-1", "COM 3" })
                    Assert.Equal("Port série invalide.", Assert.Throws<ArgumentException>(() => reader.Connect(port)).Message);
            }
        }

        [Fact]
        public void ConnectWithoutReaderReportsNoAnswer()
        {
            // Field.Place sets this variable for the whole process; clearing it makes OpenComPort
            // answer 0x30, which the message shows in hex.
            Environment.SetEnvironmentVariable("READERB_FIELD", null);
            using (var reader = new DesktopReaderService())
            {
                Assert.Equal("Connexion impossible : aucune réponse du lecteur (0x30).", Assert.Throws<InvalidOperationException>(() => reader.Connect("COM3")).Message);
                Assert.False(reader.IsConnected);
            }
        }

        [Fact]
        public void InventoryReadsEachTagWithItsPcWordAndTid()
        {
            Field.Place("300833B2DDD9014000000000 " + Tid, "E2003412013AF50000123456789ABCDE E20034120000000000001234");
            using (var reader = new DesktopReaderService())
            {
                reader.Connect("COM3");
                // Sorting by EPC length keeps the assertions independent of the order the tags
                // answer in.
                var tags = reader.Inventory().Tags.OrderBy(t => t.Epc.Length).ToList();
                Assert.Equal(new[] { "300833B2DDD9014000000000", "E2003412013AF50000123456789ABCDE" }, tags.Select(t => t.Epc));
                // The PC word carries the EPC length in words in its top five bits: 12 bytes is 6
                // words, 6 << 11 = 0x3000; 16 bytes is 8 words, giving 0x4000.
                Assert.Equal(new[] { "3000", "4000" }, tags.Select(t => t.Pc));
                Assert.Equal(new[] { Tid, "E20034120000000000001234" }, tags.Select(t => t.Tid));
            }
        }

        [Fact]
        public void WrittenEpcIsReadBack()
        {
            Field.Place("300833B2DDD9014000000000 " + Tid);
            using (var reader = new DesktopReaderService())
            {
                reader.Connect("COM3");
                reader.Inventory();
                reader.WriteEpc("00000000", "0123456789ABCDEF01234567");
                var tag = reader.Inventory().Tags.Single();
                Assert.Equal("0123456789ABCDEF01234567", tag.Epc);
                Assert.Equal(Tid, tag.Tid);
                // Checks the field file itself, whose line the write rewrote with the new EPC and
                // the same TID.
                Assert.Equal("0123456789ABCDEF01234567", Field.Epc());
            }
        }

        [Fact]
        public void LockedTagRefusesTheWrite()
        {
            Field.Place("300833B2DDD9014000000000 " + Tid + " locked");
            using (var reader = new DesktopReaderService())
            {
                reader.Connect("COM3");
                // The locked tag makes WriteEPC_G2 fail with error code 0x04, which the message
                // shows.
                Assert.Equal("Échec de programmation. Erreur de puce 0x04.", Assert.Throws<InvalidOperationException>(() => reader.WriteEpc("00000000", "0123456789ABCDEF01234567")).Message);
            }
        }
    }
}
