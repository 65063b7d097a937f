/*
 * Drives MainForm through Window on its shared thread, with the test service for the account and
 * the ReaderB field file for tags. The tests cover the title, the port list, the reader and
 * account buttons, saved settings, and the programming path: a number is issued against one
 * credit, written as the EPC and verified. A failed write leaves a Pending record in
 * SecureSettings that a later run reuses without a second issue, and an answer lost on the way
 * back is retried without a second debit. Credits and request counts are read from the service
 * before and after.
 */
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Peldevik.RfidProgrammer.Tests
{
    [Collection("service")]
    public class WindowTests
    {
        const string Tid = "E2801160200074CF085C0A2B";
        /// <summary>
        /// Request lines counted in the service's log by Served, which counts only answers with
        /// status 200.
        /// </summary>
        const string Verify = "POST /custom-rfid/api/app/verify", Issue = "POST /custom-rfid/api/app/issue";
        readonly ServiceFixture _service;

        public WindowTests(ServiceFixture service) { _service = service; }

        /// <summary>
        /// Settings go to the temporary folder the fixture set, and the window loads them when it
        /// is made, so this must run before Window.Run.
        /// </summary>
        void SaveAccount(string token) { SecureSettings.Save(new ClientSettings { ServerUrl = _service.Url, Token = token }); }

        [Fact]
        public void StartShowsTitleWithVersion()
        {
            Window.Run(() => { using (var window = new Window()) Assert.Equal("PELDEVIK Custom RFID - 0.1.11", window.Form.Text); });
        }

        [Fact]
        public void RefreshListsTheSerialPorts()
        {
            Window.Run(() =>
            {
                using (var window = new Window())
                {
                    var ports = window.Find<ComboBox>(c => true);
                    ports.Items.Insert(0, "COM3");
                    // Refreshing replaces the list with the system's port names in order, so the
                    // inserted COM3 stays only if the system has such a port.
                    window.Click("ACTUALISER");
                    Assert.Equal(SerialPort.GetPortNames().OrderBy(p => p), ports.Items.Cast<string>());
                }
            });
        }

        [Fact]
        public void ReaderButtonConnectsAndDisconnects()
        {
            Field.Place("300833B2DDD9014000000000 " + Tid);
            Window.Run(() =>
            {
                using (var window = new Window())
                {
                    window.ConnectReader();
                    // The version bytes 3 and 7 from GetReaderInformation show as firmware 3.07.
                    Assert.Equal("Lecteur connecté · Firmware 3.07", window.ReaderState.Text);
                    window.Click("DÉCONNECTER");
                    Assert.Equal("Lecteur non connecté", window.ReaderState.Text);
                    Assert.Empty(window.Boxes);
                }
            });
        }

        [Fact]
        public void AccountConnectsShowsCreditsAndIsKeptForNextStart()
        {
            SaveAccount(string.Empty);
            Window.Run(() =>
            {
                using (var window = new Window())
                {
                    // The trailing slash and the spaces around the token are expected to be
                    // trimmed before saving, as the second window shows.
                    window.Find<TextBox>(t => t.Text == _service.Url).Text = _service.Url + "/";
                    window.Find<TextBox>(t => t.UseSystemPasswordChar).Text = " demo-token ";
                    window.Click("CONNECTER LE COMPTE");
                    Assert.Equal("Compte : Atelier Démo", window.Account.Text);
                    Assert.Equal("Crédits disponibles : " + _service.Credits("demo-token"), window.Credits.Text);
                }
                using (var window = new Window())
                {
                    // A second window loads the saved settings, showing that connecting the
                    // account kept them.
                    Assert.NotNull(window.Find<TextBox>(t => t.Text == _service.Url));
                    Assert.Equal("demo-token", window.Find<TextBox>(t => t.UseSystemPasswordChar).Text);
                }
            });
        }

        [Fact]
        public void AccountWithoutCreditShowsZeroInRed()
        {
            SaveAccount("empty-token");
            Window.Run(() =>
            {
                using (var window = new Window())
                {
                    window.Click("CONNECTER LE COMPTE");
                    Assert.Equal("Crédits disponibles : 0", window.Credits.Text);
                    Assert.Equal(Color.FromArgb(239, 82, 91), window.Credits.ForeColor);
                }
            });
        }

        [Fact]
        public void RejectedTokenShowsTheServiceErrorAndSavesNothing()
        {
            SaveAccount("demo-token");
            Window.Run(() =>
            {
                using (var window = new Window())
                {
                    window.Find<TextBox>(t => t.UseSystemPasswordChar).Text = "unknown-token";
                    window.Click("CONNECTER LE COMPTE");
                    // Each closed message box is kept as caption: text, so this checks the
                    // service's own error text reached the user.
                    Assert.Equal(new[] { "PELDEVIK Custom RFID: Token manquant ou inconnu." }, window.Boxes);
                    Assert.Equal("Compte non connecté", window.Account.Text);
                }
            });
            // Read after the window is gone: the saved token is still the earlier one.
            Assert.Equal("demo-token", SecureSettings.Load().Token);
        }

        [Fact]
        public void UpdateCheckReportsUpToDate()
        {
            SaveAccount("demo-token");
            Window.Run(() =>
            {
                using (var window = new Window())
                {
                    // PerformClick rather than Click, since this waits for the answer box instead
                    // of the wait cursor.
                    window.Find<Button>(b => b.Text == "VÉRIFIER LES MISES À JOUR").PerformClick();
                    window.WaitFor(() => window.Boxes.Any());
                    Assert.Equal(new[] { "Mise à jour: Custom RFID 0.1.11 est à jour." }, window.Boxes);
                }
            });
        }

        [Fact]
        public void ProgramWritesTheIssuedEpcAndHasItVerified()
        {
            SaveAccount("demo-token");
            Field.Place("300833B2DDD9014000000000 " + Tid);
            var credits = _service.Credits("demo-token");
            // Served forces a profile request and waits for it in the log, so this count includes
            // every earlier verify.
            var verified = _service.Served(Verify);
            Window.Run(() =>
            {
                using (var window = new Window())
                {
                    window.ConnectReader();
                    window.Program(7);
                    Assert.Equal("Puce programmée et vérifiée pour le numéro 7.", window.Status.Text);
                    Assert.Equal("Crédits disponibles : " + (credits - 1), window.Credits.Text);
                }
            });
            // The field file now holds a new EPC of 24 upper-case hex digits, 12 bytes.
            Assert.Matches("^[0-9A-F]{24}$", Field.Epc());
            Assert.NotEqual("300833B2DDD9014000000000", Field.Epc());
            Assert.Equal(verified + 1, _service.Served(Verify));
            Assert.Null(SecureSettings.Load().Pending);
        }

        [Fact]
        public void ProgramStopsBeforeAnyCreditWithoutExactlyOneTagOrWithANumberTooHigh()
        {
            SaveAccount("demo-token");
            var credits = _service.Credits("demo-token");
            // Each case must stop before any issue: a number above 16383, an empty field, and two
            // tags at once.
            var cases = new[]
            {
                new { Number = 16384, Tags = new[] { "300833B2DDD9014000000000 " + Tid }, Message = "Programmation annulée : le numéro doit être compris entre 1 et 16383." },
                new { Number = 1, Tags = new string[0], Message = "Aucune puce détectée." },
                new { Number = 1, Tags = new[] { "300833B2DDD9014000000000 " + Tid, "300833B2DDD9014000000001 E2801160200074CF085C0A2C" }, Message = "Plusieurs puces sont détectées. Laissez-en une seule sur le lecteur." },
            };
            Window.Run(() =>
            {
                using (var window = new Window())
                {
                    window.ConnectReader();
                    foreach (var test in cases)
                    {
                        // The field file is read at each reader call, so replacing it changes the
                        // tags in front of the reader between runs.
                        Field.Place(test.Tags);
                        window.Program(test.Number);
                        Assert.Equal(test.Message, window.Status.Text);
                    }
                }
            });
            // Unchanged credits and no Pending show that none of the cases reached the issue step.
            Assert.Equal(credits, _service.Credits("demo-token"));
            Assert.Null(SecureSettings.Load().Pending);
        }

        [Fact]
        public void FailedWriteIsRetriedAfterRestartWithoutSecondDebit()
        {
            SaveAccount("demo-token");
            Field.Place("300833B2DDD9014000000000 " + Tid + " locked");
            var credits = _service.Credits("demo-token");
            Window.Run(() =>
            {
                using (var window = new Window())
                {
                    window.ConnectReader();
                    window.Program(3);
                    // The locked tag refuses the write after the number was issued, so one credit
                    // is spent and the issue stays pending.
                    Assert.Equal("Échec de programmation. Erreur de puce 0x04.", window.Status.Text);
                }
            });
            var pending = SecureSettings.Load().Pending;
            // The pending record keeps the number and its EPC across restarts.
            Assert.Equal(3, pending.Number);
            Assert.Equal(credits - 1, _service.Credits("demo-token"));
            var verified = _service.Served(Verify);
            var issued = _service.Served(Issue);

            Field.Place("300833B2DDD9014000000000 " + Tid);
            Window.Run(() =>
            {
                using (var window = new Window())
                {
                    window.ConnectReader();
                    // Another number asks before abandoning the pending issue; the closed box declines.
                    window.Program(4);
                    // Another number raised one box; the box closer answered No, so the pending
                    // issue keeps its EPC, as the next line checks.
                    Assert.StartsWith("Opération en attente: ", window.Boxes.Single());
                    Assert.Equal(pending.Epc, SecureSettings.Load().Pending.Epc);

                    // Programming the pending number writes the stored EPC.
                    window.Program(3);
                    Assert.Equal("Puce programmée et vérifiée pour le numéro 3.", window.Status.Text);
                }
            });
            Assert.Equal(pending.Epc, Field.Epc());
            Assert.Equal(credits - 1, _service.Credits("demo-token"));
            Assert.Equal(verified + 1, _service.Served(Verify));
            // No new issue request and no further debit; only the verify count grows by one.
            Assert.Equal(issued, _service.Served(Issue));
            Assert.Null(SecureSettings.Load().Pending);
        }

        [Fact]
        public void LostIssueAnswerIsRetriedWithoutSecondDebit()
        {
            Field.Place("300833B2DDD9014000000000 " + Tid);
            var credits = _service.Credits("demo-token");
            using (var relay = new Relay(_service.Url))
            {
                // Pointing the settings at the relay puts it between the window and the service;
                // credits are still read from the service directly.
                SecureSettings.Save(new ClientSettings { ServerUrl = relay.Url, Token = "demo-token" });
                Window.Run(() =>
                {
                    using (var window = new Window())
                    {
                        window.ConnectReader();
                        // With Lose set, the issue request reaches the service but its answer is
                        // dropped, so the window reports the server unavailable.
                        relay.Lose = true;
                        window.Program(5);
                        Assert.StartsWith("Le serveur Custom RFID est momentanément indisponible.", window.Status.Text);
                        relay.Lose = false;
                        // Retrying the same number with the relay passing answers completes the
                        // write without a second debit.
                        window.Program(5);
                        Assert.Equal("Puce programmée et vérifiée pour le numéro 5.", window.Status.Text);
                    }
                });
            }
            Assert.Equal(credits - 1, _service.Credits("demo-token"));
        }
    }
}
