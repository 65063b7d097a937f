/*
 * Drives a serial-port RFID reader through the static ReaderB.StaticClassReaderB calls: it opens a
 * port, reads reader details, inventories tags, writes a new EPC and closes the port. Connect,
 * GetInformation, Inventory, WriteEpc and Disconnect take _sync, so the handle, address and
 * metadata cache change under one caller at a time. Methods ending in Unsafe, and the private
 * helpers, assume that lock is held. Connect must succeed first, because the other operations
 * throw through EnsureConnected. Inventory turns the raw reply into EPC hex strings and then adds
 * PC and TID data to each distinct tag, caching those results for a short time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Peldevik.RfidProgrammer.Services
{
    sealed class DesktopReaderService : IDisposable
    {
        /// <summary>
        /// Cached entries older than this are read again, even when refreshMetadata is false.
        /// </summary>
        static readonly TimeSpan MetadataCacheLifetime = TimeSpan.FromSeconds(15);
        readonly object _sync = new object();
        /// <summary>
        /// Keys are EPC hex and compared without case, so "e2ab" and "E2AB" share one entry.
        /// </summary>
        readonly Dictionary<string, TagRead> _metadataCache = new Dictionary<string, TagRead>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Passed by ref to every reader call, so the reader can update it; reset to 0xFF on
        /// connect and disconnect.
        /// </summary>
        byte _address = 0xFF;
        /// <summary>
        /// -1 means no open port; IsConnected and EnsureConnected both test for a negative value.
        /// </summary>
        int _handle = -1;

        public bool IsConnected { get { return _handle >= 0; } }

        /// <summary>
        /// Turns "COMn" into port number n, closes any earlier connection, opens the port and
        /// returns the reader's information; if reading that information fails, the port is closed
        /// before the exception propagates, so no half-open handle remains. Example: "com3" gives
        /// port 3, while "COM" or "COM3a" throw ArgumentException.
        /// </summary>
        public ReaderInformation Connect(string portName)
        {
            if (string.IsNullOrWhiteSpace(portName) || !portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(UiText.T("Port série invalide."));

            int port;
            // NumberStyles.None rejects signs, spaces and any other non-digit after the prefix.
            if (!int.TryParse(portName.Substring(3), NumberStyles.None, CultureInfo.InvariantCulture, out port))
                throw new ArgumentException(UiText.T("Port série invalide."));

            lock (_sync)
            {
                DisconnectUnsafe();
                _address = 0xFF;
                int handle = -1;
                // The same baud argument is passed on every connect; no other value is tried.
                const byte fixedBaud = 0x05;
                int result = ReaderB.StaticClassReaderB.OpenComPort(port, ref _address, fixedBaud, ref handle);
                if (result != 0)
                    throw new InvalidOperationException(Describe(result, UiText.T("Connexion impossible")));
                // The handle is stored only after a zero result, so a failed open leaves the
                // service disconnected.
                _handle = handle;
                try
                {
                    return GetInformationUnsafe();
                }
                catch
                {
                    DisconnectUnsafe();
                    throw;
                }
            }
        }

        public ReaderInformation GetInformation()
        {
            lock (_sync)
            {
                EnsureConnected();
                return GetInformationUnsafe();
            }
        }

        /// <summary>
        /// Returns one TagRead per distinct EPC in a single reader pass; refreshMetadata forces PC
        /// and TID to be read again instead of reusing cache entries younger than
        /// MetadataCacheLifetime.
        /// </summary>
        public InventoryResult Inventory(bool refreshMetadata = false)
        {
            lock (_sync)
            {
                EnsureConnected();
                var data = new byte[5000];
                var dataLength = 0;
                var toRead = 0;
                var result = ReaderB.StaticClassReaderB.Inventory_G2(ref _address, 0, 0, 0, data, ref dataLength, ref toRead, _handle);
                // Only these result codes count as a usable inventory; the code is also passed
                // back in InventoryResult.
                if (result != 1 && result != 2 && result != 3 && result != 4 && result != 0xFB)
                    throw new InvalidOperationException(Describe(result, UiText.T("Lecture impossible")));

                var epcs = new List<string>();
                var offset = 0;
                // The reply holds, for each of toRead tags, one length byte followed by that many
                // EPC bytes. Example: bytes 02 AB CD 01 EF with dataLength 5 and toRead 2 yield
                // "ABCD" and then "EF".
                for (var i = 0; i < toRead; i++)
                {
                    if (offset >= dataLength)
                        throw new InvalidOperationException(UiText.T("Réponse de lecture incomplète."));
                    var epcLength = data[offset++];
                    if (epcLength == 0 || offset + epcLength > dataLength)
                        throw new InvalidOperationException(UiText.T("Longueur EPC invalide dans la réponse du lecteur."));
                    epcs.Add(BitConverter.ToString(data, offset, epcLength).Replace("-", string.Empty));
                    offset += epcLength;
                }

                var tags = new List<TagRead>();
                // Duplicates collapse without case, so each tag is queried only once per call.
                foreach (var epc in epcs.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    TagRead cached;
                    if (!refreshMetadata && _metadataCache.TryGetValue(epc, out cached) && DateTime.UtcNow - cached.MetadataReadAtUtc < MetadataCacheLifetime)
                    {
                        tags.Add(cached);
                        continue;
                    }

                    var epcBytes = HexToBytes(epc);
                    // Reads one word at word pointer 1 of memory bank 1 and stores it as the PC; a
                    // failure becomes "INDISP.".
                    var pc = TryReadWords(epcBytes, 1, 1, 1);
                    // The TID inventory is tried only when exactly one tag answered, because
                    // TryInventoryTid accepts only single-tag replies. Otherwise the code reads
                    // bank 2 directly, using fewer words on each try until one read succeeds.
                    string tid = toRead == 1 ? TryInventoryTid() : null;
                    if (tid == null)
                    {
                        foreach (var wordCount in new byte[] { 12, 8, 6, 4, 2 })
                        {
                            tid = TryReadWords(epcBytes, 2, 0, wordCount);
                            if (tid != null) break;
                        }
                    }
                    var read = new TagRead
                    {
                        Epc = epc,
                        Pc = pc ?? "INDISP.",
                        Tid = tid ?? "INDISP.",
                        MetadataReadAtUtc = DateTime.UtcNow
                    };
                    // Replaces any stale entry, so calls within the lifetime reuse this read.
                    _metadataCache[epc] = read;
                    tags.Add(read);
                }

                return new InventoryResult(tags, result);
            }
        }

        /// <summary>
        /// Repeats the inventory with 6, 4 and then 2 as matchWordCount. It returns the first reply
        /// that holds exactly one tag, a valid length byte and one of two accepted first data
        /// bytes. Reader exceptions and rejected replies move on to the next count, and null is
        /// returned if no reply qualifies.
        /// </summary>
        string TryInventoryTid()
        {
            foreach (var matchWordCount in new byte[] { 6, 4, 2 })
            {
                try
                {
                    var data = new byte[5000];
                    var dataLength = 0;
                    var toRead = 0;
                    var result = ReaderB.StaticClassReaderB.Inventory_G2(ref _address, 0, matchWordCount, 1, data, ref dataLength, ref toRead, _handle);
                    if (result != 1 && result != 2 && result != 3 && result != 4 && result != 0xFB) continue;
                    if (toRead != 1 || dataLength < 2) continue;
                    var length = data[0];
                    // Example: with dataLength 13, a length of 12 passes because 12 + 1 ≤ 13, but
                    // a length of 13 is rejected.
                    if (length == 0 || length + 1 > dataLength) continue;
                    if (data[1] != 0xE0 && data[1] != 0xE2) continue;
                    return BitConverter.ToString(data, 1, length).Replace("-", string.Empty);
                }
                catch { continue; }
            }
            return null;
        }

        /// <summary>
        /// Reads wordCount 16-bit words from the given bank and word pointer of the tag addressed
        /// by epc, and returns the hex of wordCount * 2 bytes; 12 words give 48 hex characters. A
        /// nonzero result, an exception, or bank-2 data without an accepted first byte all yield
        /// null.
        /// </summary>
        string TryReadWords(byte[] epc, byte memoryBank, byte wordPointer, byte wordCount)
        {
            try
            {
                var data = new byte[256];
                var password = new byte[] { 0, 0, 0, 0 };
                int errorCode = -1;
                int result = ReaderB.StaticClassReaderB.ReadCard_G2(ref _address, epc, memoryBank, wordPointer, wordCount, password, 0, 0, 0, data, (byte)epc.Length, ref errorCode, _handle);
                if (result != 0) return null;
                if (memoryBank == 2 && data[0] != 0xE0 && data[0] != 0xE2) return null;
                return BitConverter.ToString(data, 0, wordCount * 2).Replace("-", string.Empty);
            }
            catch { return null; }
        }

        /// <summary>
        /// Both arguments are hex strings decoded by HexToBytes. On success the whole cache is
        /// cleared, because entries keyed by the old EPC no longer describe the tag.
        /// </summary>
        public void WriteEpc(string accessPasswordHex, string newEpcHex)
        {
            lock (_sync)
            {
                EnsureConnected();
                var password = HexToBytes(accessPasswordHex);
                var newEpc = HexToBytes(newEpcHex);
                int errorCode = 0;
                var result = ReaderB.StaticClassReaderB.WriteEPC_G2(ref _address, password, newEpc, (byte)newEpc.Length, ref errorCode, _handle);
                if (result == 0)
                {
                    _metadataCache.Clear();
                    return;
                }
                // Result 0xFC reports the tag's own errorCode; any other result reports the
                // reader's code.
                var detail = result == 0xFC
                    ? UiText.F("Erreur de puce 0x{0:X2}", errorCode)
                    : UiText.F("Code lecteur 0x{0:X2}", result);
                throw new InvalidOperationException(UiText.F("Échec de programmation. {0}.", detail));
            }
        }

        public void Disconnect()
        {
            lock (_sync) DisconnectUnsafe();
        }

        /// <summary>
        /// The caller must hold _sync and have an open handle. Firmware is shown as major.minor
        /// with a two-digit minor, so bytes 2 and 5 give "2.05".
        /// </summary>
        ReaderInformation GetInformationUnsafe()
        {
            var version = new byte[2];
            byte readerType = 0;
            var protocol = new byte[2];
            byte scanTime = 0;
            byte dmaxFre = 0;
            byte powerDbm = 0;
            byte safety = 0;
            var result = ReaderB.StaticClassReaderB.GetReaderInformation(ref _address, version, ref readerType, protocol, ref scanTime, ref dmaxFre, ref powerDbm, ref safety, _handle);
            if (result != 0) throw new InvalidOperationException(Describe(result, UiText.T("Informations du lecteur indisponibles")));
            return new ReaderInformation
            {
                Firmware = version[0].ToString(CultureInfo.InvariantCulture) + "." + version[1].ToString("00", CultureInfo.InvariantCulture),
                ReaderType = readerType,
                PowerDbm = powerDbm,
                Address = _address
            };
        }

        /// <summary>
        /// Closes the port if one is open and ignores close errors, then resets every field so the
        /// service reads as disconnected even if closing failed. Called while already disconnected,
        /// it only resets the fields.
        /// </summary>
        void DisconnectUnsafe()
        {
            if (_handle >= 0)
            {
                try
                {
                    ReaderB.StaticClassReaderB.CloseSpecComPort(_handle);
                }
                catch
                {
                }
            }
            _handle = -1;
            _address = 0xFF;
            _metadataCache.Clear();
        }

        void EnsureConnected()
        {
            if (_handle < 0) throw new InvalidOperationException(UiText.T("Le lecteur n’est pas connecté."));
        }

        /// <summary>
        /// Takes two characters per byte, and an odd trailing character is dropped, so "ABC" gives
        /// the single byte 0xAB. Non-hex characters make byte.Parse throw FormatException.
        /// </summary>
        static byte[] HexToBytes(string value)
        {
            var bytes = new byte[value.Length / 2];
            for (var i = 0; i < bytes.Length; i++) bytes[i] = byte.Parse(value.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return bytes;
        }

        /// <summary>
        /// Three codes get specific messages; any other code is shown in hex after the prefix, for
        /// example code 0x1F with prefix "P" gives "P (code 0x1F).".
        /// </summary>
        static string Describe(int code, string prefix)
        {
            switch (code)
            {
                case 0x30: return UiText.F("{0} : aucune réponse du lecteur (0x30).", prefix);
                case 0x35: return UiText.F("{0} : le port série est déjà utilisé (0x35).", prefix);
                case 0xFC: return UiText.F("{0} : la puce a refusé la commande (0xFC).", prefix);
                default: return UiText.F("{0} (code 0x{1:X2}).", prefix, code);
            }
        }

        /// <summary>
        /// Goes through Disconnect, so it takes the lock and can be called more than once.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
    }
}
