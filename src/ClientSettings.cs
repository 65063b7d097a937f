/*
 * Keeps the client's settings between runs. A ClientSettings object, including any unfinished
 * PendingIssue, is serialized to JSON, encrypted with Windows DPAPI for the current user with a
 * fixed entropy value, and written under the local application data folder. Load falls back to
 * defaults on any failure, while exceptions from Save reach its caller.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Peldevik.RfidProgrammer
{
    sealed class ClientSettings
    {
        public string ServerUrl { get; set; } = "https://rfid-service.example/custom-rfid";
        public string Token { get; set; } = string.Empty;
        public PendingIssue Pending { get; set; }
    }

    sealed class PendingIssue
    {
        public string IdempotencyKey { get; set; }
        public string IssueId { get; set; }
        public string Epc { get; set; }
        public int Number { get; set; }
    }

    static class SecureSettings
    {
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PELDEVIK Custom RFID v1");
        static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELDEVIK", "Custom RFID");
        static readonly string FilePath = Path.Combine(Folder, "settings.dat");

        public static ClientSettings Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new ClientSettings();
                byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
                ClientSettings settings = new JavaScriptSerializer().Deserialize<ClientSettings>(Encoding.UTF8.GetString(clear));
                // Wipes the decrypted JSON bytes once they have been deserialized.
                Array.Clear(clear, 0, clear.Length);
                return settings ?? new ClientSettings();
            }
            catch
            {
                // A corrupt file, a file from another user or any other failure gives default
                // settings with no pending issue instead of an error.
                return new ClientSettings();
            }
        }

        public static void Save(ClientSettings settings)
        {
            Directory.CreateDirectory(Folder);
            byte[] clear = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(settings));
            byte[] encrypted = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
            Array.Clear(clear, 0, clear.Length);
            // Writes to a side file first and then swaps it in, so a failed write leaves the
            // previous settings file intact.
            string temp = FilePath + ".new";
            File.WriteAllBytes(temp, encrypted);
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
            else File.Move(temp, FilePath);
        }
    }
}
