/*
 * Drives a single-window workflow: the user connects a service account with a token, connects a
 * USB reader on a serial port, then programs one tag per click. Account and issue state live in
 * the ClientSettings loaded at construction. They are saved again after each step that matters, so
 * an unfinished issue survives a restart. Long actions run through Busy, which blocks re-entry
 * with _busy and turns any exception into a red status and an error box. Reader calls run on the
 * thread pool through Task.Run, and UI updates follow each await on the form's thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Peldevik.RfidProgrammer.Services;

namespace Peldevik.RfidProgrammer
{
    internal sealed class MainForm : Form
    {
        const int MinimumProgrammableNumber = 1;
        /// <summary>
        /// The control accepts values up to 99999, so this upper bound is enforced only in
        /// ProgramTagAsync. For example, 20000 can be typed but is rejected before any reader or
        /// service call.
        /// </summary>
        const int MaximumProgrammableNumber = 16383;
        static readonly Color Background = Color.FromArgb(12, 14, 17);
        static readonly Color PanelColor = Color.FromArgb(26, 29, 34);
        static readonly Color FieldColor = Color.FromArgb(46, 50, 57);
        static readonly Color Gold = Color.FromArgb(202, 158, 63);
        static readonly Color TextColor = Color.FromArgb(238, 240, 244);
        static readonly Color Muted = Color.FromArgb(169, 176, 188);
        static readonly Color Green = Color.FromArgb(77, 196, 130);
        static readonly Color Red = Color.FromArgb(239, 82, 91);
        /// <summary>
        /// Loaded once in the constructor and shared by every handler; changes are written back
        /// with SecureSettings.Save at the points where losing them would matter.
        /// </summary>
        readonly ClientSettings _settings;
        readonly DesktopReaderService _reader = new DesktopReaderService();
        TextBox _server, _token;
        Label _account, _credits, _readerState, _status;
        ComboBox _ports;
        NumericUpDown _number;
        Button _readerButton, _programButton;
        /// <summary>
        /// Set by Busy while an action runs. Handlers check it because Busy disables only the
        /// program button, so the other buttons stay clickable.
        /// </summary>
        bool _busy;

        public MainForm()
        {
            _settings = SecureSettings.Load();
            Text = "PELDEVIK Custom RFID - " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            ClientSize = new Size(980, 650);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Background;
            ForeColor = TextColor;
            Font = new Font("Segoe UI", 10F);
            Icon = LoadIcon();
            BuildUi();
            RefreshPorts();
            // The startup check passes false, so it stays silent unless a newer version exists.
            // The button in BuildUi passes true, which also reports up-to-date and failure
            // results.
            Shown += async (s, e) => await CheckForUpdatesAsync(false);
        }

        async Task CheckForUpdatesAsync(bool reportUpToDate)
        {
            try
            {
                // Resumes on the UI context so the message boxes below are shown from the form's
                // thread.
                var release = await CustomRfidApi.LatestReleaseAsync(_settings.ServerUrl).ConfigureAwait(true);
                Version availableVersion;
                Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                // A null release or a version string that cannot be parsed ends the check without
                // any message, even for a manual check.
                if (release == null || !Version.TryParse(release.version, out availableVersion)) return;
                if (availableVersion <= currentVersion)
                {
                    if (reportUpToDate) MessageBox.Show("Custom RFID " + currentVersion.ToString(3) + " est à jour.", "Mise à jour", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The download link opens only when the user answers Yes and the server's value is
                // a well-formed absolute URI; otherwise nothing happens.
                if (MessageBox.Show("Une nouvelle version de Custom RFID est disponible : " + availableVersion.ToString(3) + ".\n\nVersion installée : " + currentVersion.ToString(3) + ".\n\nVoulez-vous ouvrir le téléchargement maintenant ?", "Mise à jour disponible", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes && Uri.IsWellFormedUriString(release.download_url, UriKind.Absolute)) Process.Start(release.download_url);
            }
            catch (Exception ex)
            {
                if (reportUpToDate) MessageBox.Show("La vérification est momentanément indisponible.\n\n" + ex.Message, "Mise à jour", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        void BuildUi()
        {
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Background, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);
            Panel header = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black, Padding = new Padding(22, 12, 22, 12), Margin = Padding.Empty }; root.Controls.Add(header, 0, 0);
            TableLayoutPanel brand = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Black, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
            brand.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 420)); brand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); brand.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); header.Controls.Add(brand);
            brand.Controls.Add(new PictureBox { Image = LoadBrandLogo(), Dock = DockStyle.Fill, Margin = Padding.Empty, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent }, 0, 0);
            brand.Controls.Add(new Label { Text = "PROGRAMMATION RFID PERSONNALISÉE", Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Bahnschrift SemiBold", 10F, FontStyle.Bold), ForeColor = Gold, Margin = new Padding(26, 0, 0, 0) }, 1, 0);
            TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 2, RowCount = 1, BackColor = Background };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            root.Controls.Add(content, 0, 1);
            Panel left = Card("COMPTE CLIENT"), right = Card("PROGRAMMER UNE PUCE");
            content.Controls.Add(left, 0, 0); content.Controls.Add(right, 1, 0);
            content.SetCellPosition(left, new TableLayoutPanelCellPosition(0, 0));
            content.SetCellPosition(right, new TableLayoutPanelCellPosition(1, 0));
            left.Margin = new Padding(0, 0, 10, 0);
            right.Margin = new Padding(10, 0, 0, 0);

            Panel l = (Panel)left.Controls[0];
            // The token box masks its text. These fields show the values last saved after a
            // successful account connection.
            _server = Field(_settings.ServerUrl); _token = Field(_settings.Token); _token.UseSystemPasswordChar = true;
            AddField(l, "Adresse du service", _server, 64);
            AddField(l, "Token fourni par votre espace personnel", _token, 146);
            Button connect = Button("CONNECTER LE COMPTE", Gold, Color.Black); connect.Location = new Point(24, 238); connect.Click += async (s, e) => await ConnectAccountAsync(); l.Controls.Add(connect);
            _account = Info("Compte non connecté", Muted, 24, 298);
            _credits = Info("Crédits disponibles : —", Color.White, 24, 334, true);
            l.Controls.Add(_account); l.Controls.Add(_credits);
            Button buy = Button("OUVRIR MON ESPACE PERSONNEL", FieldColor, TextColor); buy.Width = 260; buy.Location = new Point(24, 386); buy.Click += (s, e) => Process.Start("https://rfid-service.example/custom-rfid/"); l.Controls.Add(buy);
            Button update = Button("VÉRIFIER LES MISES À JOUR", FieldColor, TextColor); update.Width = 260; update.Location = new Point(24, 438); update.Click += async (s, e) => await CheckForUpdatesAsync(true); l.Controls.Add(update);

            Panel r = (Panel)right.Controls[0];
            _ports = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = FieldColor, ForeColor = TextColor, FlatStyle = FlatStyle.Flat, Width = 160, Height = 34, Location = new Point(24, 95) };
            r.Controls.Add(LabelAt("Lecteur programmeur USB", 24, 64)); r.Controls.Add(_ports);
            Button refresh = Button("ACTUALISER", FieldColor, TextColor); refresh.Width = 120; refresh.Location = new Point(194, 93); refresh.Click += (s, e) => RefreshPorts(); r.Controls.Add(refresh);
            _readerButton = Button("CONNECTER", Gold, Color.Black); _readerButton.Width = 120; _readerButton.Location = new Point(324, 93); _readerButton.Click += async (s, e) => await ConnectReaderAsync(); r.Controls.Add(_readerButton);
            _readerState = Info("Lecteur non connecté", Muted, 24, 140); r.Controls.Add(_readerState);
            r.Controls.Add(LabelAt("Numéro à attribuer", 24, 192));
            _number = new NumericUpDown { Minimum = MinimumProgrammableNumber, Maximum = 99999, Value = MinimumProgrammableNumber, DecimalPlaces = 0, ThousandsSeparator = false, Width = 220, Height = 44, Font = new Font("Bahnschrift SemiBold", 22F, FontStyle.Bold), BackColor = FieldColor, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Center, Location = new Point(24, 222) };
            // The inner TextBox is found through the control's child collection. If none is found,
            // the five-character cap is skipped and only Maximum limits input.
            TextBox numberEditor = _number.Controls.OfType<TextBox>().FirstOrDefault();
            if (numberEditor != null) numberEditor.MaxLength = 5;
            r.Controls.Add(_number);
            _programButton = Button("PROGRAMMER ET VÉRIFIER", Gold, Color.Black); _programButton.Width = 300; _programButton.Height = 52; _programButton.Font = new Font("Segoe UI", 11F, FontStyle.Bold); _programButton.Location = new Point(24, 294); _programButton.Click += async (s, e) => await ProgramTagAsync(); r.Controls.Add(_programButton);
            _status = Info("Posez une seule puce sur le lecteur.", Muted, 24, 368); _status.MaximumSize = new Size(400, 120); r.Controls.Add(_status);
            r.Controls.Add(new Label { Text = "Un crédit est débité par identifiant délivré. En cas d’échec, utilisez Réessayer : aucun second crédit ne sera débité.", ForeColor = Muted, AutoSize = true, MaximumSize = new Size(400, 0), Location = new Point(24, 442) });
        }

        /// <summary>
        /// Copies the decoded image into a new Bitmap so the result stays valid after the resource
        /// stream is closed; returns null when the resource is absent.
        /// </summary>
        static Image LoadBrandLogo()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Peldevik.CustomRfid.Assets.PeldevikLongiBlack.png"))
            {
                if (stream == null) return null;
                using (Image original = Image.FromStream(stream)) return new Bitmap(original);
            }
        }

        /// <summary>
        /// Falls back to the default application icon when the embedded resource is missing.
        /// </summary>
        static Icon LoadIcon()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Peldevik.CustomRfid.Assets.CustomRfid.ico"))
                return stream == null ? SystemIcons.Application : new Icon(stream);
        }

        /// <summary>
        /// Returns an outer panel whose first child is the inner content panel; BuildUi relies on
        /// Controls[0] to reach it.
        /// </summary>
        Panel Card(string heading)
        {
            Panel outer = new Panel { Dock = DockStyle.Fill, BackColor = PanelColor, Padding = new Padding(1) };
            Panel p = new Panel { Dock = DockStyle.Fill, BackColor = PanelColor, AutoScroll = true };
            outer.Controls.Add(p);
            p.Controls.Add(new Label { Text = heading, AutoSize = true, Font = new Font("Bahnschrift SemiBold", 13F, FontStyle.Bold), ForeColor = Gold, Location = new Point(24, 18) });
            return outer;
        }
        static TextBox Field(string value) => new TextBox { Text = value ?? string.Empty, BackColor = FieldColor, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F), Width = 390, Height = 32 };
        /// <summary>
        /// Places the caption at y and the field 29 pixels below it, both at x 24.
        /// </summary>
        static void AddField(Panel panel, string caption, Control field, int y) { panel.Controls.Add(LabelAt(caption, 24, y)); field.Location = new Point(24, y + 29); panel.Controls.Add(field); }
        static Label LabelAt(string text, int x, int y) => new Label { Text = text, AutoSize = true, ForeColor = Muted, Location = new Point(x, y) };
        static Label Info(string text, Color color, int x, int y, bool bold = false) => new Label { Text = text, AutoSize = true, ForeColor = color, Font = new Font("Segoe UI", bold ? 12F : 10F, bold ? FontStyle.Bold : FontStyle.Regular), Location = new Point(x, y) };
        static Button Button(string text, Color back, Color fore) => new Button { Text = text, Width = 210, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = fore, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Cursor = Cursors.Hand };

        /// <summary>
        /// Rebuilds the port list sorted by name. It keeps the previous choice if that port still
        /// exists, otherwise it selects the first port; with no ports nothing is selected, and
        /// ConnectReaderAsync reports that.
        /// </summary>
        void RefreshPorts()
        {
            string previous = Convert.ToString(_ports.SelectedItem);
            string[] ports = SerialPort.GetPortNames().OrderBy(p => p).ToArray();
            _ports.Items.Clear(); _ports.Items.AddRange(ports);
            if (ports.Contains(previous)) _ports.SelectedItem = previous; else if (ports.Length > 0) _ports.SelectedIndex = 0;
        }

        async Task ConnectAccountAsync()
        {
            if (_busy) return;
            await Busy(async () =>
            {
                using (CustomRfidApi api = new CustomRfidApi(_server.Text, _token.Text.Trim()))
                {
                    AccountProfile profile = await api.ProfileAsync();
                    // Settings are saved only after ProfileAsync succeeds, so a wrong URL or token
                    // leaves the stored values untouched. The URL is stored without trailing
                    // slashes.
                    _settings.ServerUrl = _server.Text.TrimEnd('/'); _settings.Token = _token.Text.Trim(); SecureSettings.Save(_settings);
                    _account.Text = "Compte : " + profile.account; _account.ForeColor = Green; SetCredits(profile.credits); SetStatus("Compte connecté.", Green);
                }
            });
        }

        async Task ConnectReaderAsync()
        {
            if (_busy) return;
            await Busy(async () =>
            {
                // The same button toggles: when the reader is connected, a click disconnects it
                // and resets the labels instead of reconnecting.
                if (_reader.IsConnected) { _reader.Disconnect(); _readerState.Text = "Lecteur non connecté"; _readerState.ForeColor = Muted; _readerButton.Text = "CONNECTER"; return; }
                // No selected item means the port list was empty at the last refresh.
                if (_ports.SelectedItem == null) throw new InvalidOperationException("Aucun port COM disponible.");
                // Connect runs on the thread pool so the reader call does not block the window;
                // any exception surfaces through Busy.
                ReaderInformation info = await Task.Run(() => _reader.Connect(Convert.ToString(_ports.SelectedItem)));
                _readerState.Text = "Lecteur connecté · Firmware " + info.Firmware; _readerState.ForeColor = Green; _readerButton.Text = "DÉCONNECTER"; SetStatus("Posez une seule puce sur le lecteur.", Muted);
            });
        }

        /// <summary>
        /// The range, reader, token and single-tag checks come first, so none of those failures
        /// creates a pending record. Next the record is saved and the EPC is issued only if none is
        /// stored yet. The tag is then written and re-read, and VerifyAsync is called. The record
        /// is cleared only after all of these succeed.
        /// </summary>
        async Task ProgramTagAsync()
        {
            if (_busy) return;
            await Busy(async () =>
            {
                int number = (int)_number.Value;
                if (number < MinimumProgrammableNumber || number > MaximumProgrammableNumber)
                {
                    const string message = "Programmation annulée : le numéro doit être compris entre 1 et 16383.";
                    SetStatus(message, Red);
                    MessageBox.Show(message, "Numéro non compatible", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!_reader.IsConnected) throw new InvalidOperationException("Connectez le lecteur programmeur USB.");
                if (string.IsNullOrWhiteSpace(_settings.Token)) throw new InvalidOperationException("Connectez d’abord le compte client.");
                // This first inventory only counts tags; the data it reads is not used.
                InventoryResult read = await Task.Run(() => _reader.Inventory(true));
                if (read.Tags.Count != 1) throw new InvalidOperationException(read.Tags.Count == 0 ? "Aucune puce détectée." : "Plusieurs puces sont détectées. Laissez-en une seule sur le lecteur.");
                PendingIssue pending = _settings.Pending;
                if (pending != null && pending.Number != number)
                {
                    // Declining keeps the old record and returns without any reader or service
                    // call. Accepting clears and saves it, so a fresh key is created below.
                    if (MessageBox.Show("Une programmation précédente n’est pas encore confirmée. L’abandonner et débiter un nouveau crédit ?", "Opération en attente", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    pending = null; _settings.Pending = null; SecureSettings.Save(_settings);
                }
                // With a pending issue for the same number, its key and EPC are reused, so a retry
                // skips IssueAsync and costs no credit. A new key is saved before IssueAsync, so a
                // retry after a lost answer resends it and the service does not debit again.
                if (pending == null) { pending = new PendingIssue { Number = number, IdempotencyKey = Guid.NewGuid().ToString() }; _settings.Pending = pending; SecureSettings.Save(_settings); }

                using (CustomRfidApi api = new CustomRfidApi(_settings.ServerUrl, _settings.Token))
                {
                    SetStatus("Autorisation de programmation…", Gold);
                    // An empty EPC means IssueAsync has not completed for this record; a stored
                    // EPC goes straight to writing.
                    if (string.IsNullOrWhiteSpace(pending.Epc))
                    {
                        IssuedTag issued = await api.IssueAsync(number, pending.IdempotencyKey);
                        // The EPC is checked before it is stored, so an invalid server value is
                        // never saved. The pending key stays, and the next click sends it again.
                        if (!IsOpaqueEpc(issued.epc)) throw new InvalidOperationException("Le serveur a retourné un identifiant invalide. Aucun crédit supplémentaire ne sera débité.");
                        // The issue id and EPC are saved at once, so a crash or a failed write
                        // afterwards resumes with the same EPC and no new IssueAsync call.
                        pending.IssueId = issued.issue_id; pending.Epc = issued.epc; _settings.Pending = pending; SecureSettings.Save(_settings); SetCredits(issued.credits);
                    }
                    // Checks again because a resumed record comes from disk, not from this run's
                    // issue call.
                    if (!IsOpaqueEpc(pending.Epc)) throw new InvalidOperationException("Cette opération en attente contient un identifiant invalide. N’écrivez pas la puce et contactez PELDEVIK pour réattribuer le crédit.");
                    SetStatus("Écriture sécurisée et relecture…", Gold);
                    // Writes the stored EPC, not a new one, so repeated clicks for the same record
                    // always write the same value.
                    await Task.Run(() => _reader.WriteEpc("00000000", pending.Epc));
                    await Task.Delay(650);
                    InventoryResult verification = await Task.Run(() => _reader.Inventory(true));
                    // Verification needs exactly one tag whose EPC equals the stored value,
                    // ignoring hex case. On a mismatch the pending record stays for a retry.
                    if (verification.Tags.Count != 1 || !string.Equals(verification.Tags[0].Epc, pending.Epc, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("La relecture a échoué. L’opération est conservée : cliquez à nouveau pour réessayer sans second débit.");
                    // An empty PC word or the INDISP. marker skips this check. Any other value
                    // must be 3000 or 3400, otherwise the operation stops and the record is kept.
                    if (!string.IsNullOrWhiteSpace(verification.Tags[0].Pc) && verification.Tags[0].Pc != "INDISP." && !IsCompatiblePcWord(verification.Tags[0].Pc))
                        throw new InvalidOperationException("Le mot PC relu est " + verification.Tags[0].Pc + " au lieu d’un format EPC 96 bits compatible (3000 ou 3400). L’opération est conservée pour vérification.");
                    // The service receives only a SHA-256 digest of the TID, or an empty string
                    // when no TID was read.
                    await api.VerifyAsync(pending.IssueId, HashTid(verification.Tags[0].Tid));
                    // Clearing and saving happen only after VerifyAsync returns, so a failed
                    // verify call leaves the record for the next click.
                    _settings.Pending = null; SecureSettings.Save(_settings);
                    pending.Epc = null;
                    SetStatus("Puce programmée et vérifiée pour le numéro " + number + ".", Green);
                }
            });
        }

        /// <summary>
        /// Accepts exactly 24 hex digits in either case. For example, a 24-character string of 0-9
        /// and a-f passes; a 22-character string, or one containing G, fails.
        /// </summary>
        static bool IsOpaqueEpc(string value) => !string.IsNullOrWhiteSpace(value) && value.Length == 24 && value.All(Uri.IsHexDigit);

        /// <summary>
        /// Compares the PC word text from the re-read, ignoring case, against the only two accepted
        /// four-character values.
        /// </summary>
        static bool IsCompatiblePcWord(string value) => string.Equals(value, "3000", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "3400", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Trims and upper-cases the TID, hashes its ASCII bytes with SHA-256 and returns 64
        /// uppercase hex characters without dashes. An empty or INDISP. TID gives an empty string.
        /// </summary>
        static string HashTid(string tid)
        {
            if (string.IsNullOrWhiteSpace(tid) || tid == "INDISP.") return string.Empty;
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(tid.Trim().ToUpperInvariant()))).Replace("-", string.Empty);
        }

        /// <summary>
        /// Runs one UI action at a time. It sets the busy flag and the wait cursor, disables the
        /// program button, and reports any exception as a red status plus an error box. The finally
        /// block restores this state even when the action returns early.
        /// </summary>
        async Task Busy(Func<Task> action)
        {
            _busy = true; UseWaitCursor = true; _programButton.Enabled = false;
            try { await action(); }
            catch (Exception ex) { SetStatus(ex.Message, Red); MessageBox.Show(ex.Message, "PELDEVIK Custom RFID", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { _programButton.Enabled = true; UseWaitCursor = false; _busy = false; }
        }

        /// <summary>
        /// Zero or negative credits are shown in red.
        /// </summary>
        void SetCredits(int value) { _credits.Text = "Crédits disponibles : " + value; _credits.ForeColor = value > 0 ? Color.White : Red; }
        void SetStatus(string text, Color color) { _status.Text = text; _status.ForeColor = color; }
        /// <summary>
        /// Releases the reader service when the form closes.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) { _reader.Dispose(); base.OnFormClosed(e); }
    }
}
