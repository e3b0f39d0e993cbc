/*
 * Runs a consent-gated, two-pass inventory of input-type Plug and Play devices and three
 * boot-security indicators, then reports the result to a configured web portal. The first scan
 * click records a baseline of device IDs, posts an initial report, and starts a 30-second timer.
 * Each tick looks for newly present devices and sends a presence pulse. The second click stops the
 * timer, rescans, and flags any device that appeared since the baseline. The fields baselineIds,
 * addedIds, lastResults, lastSecurity, monitoring and finalized carry state between the clicks,
 * the timer and the report builders. Every network call needs the session code in identifier.token
 * form and a portal.json file beside the executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TelriRa
{
    sealed class MainForm : Form
    {
        /// <summary>
        /// Written into every report as checkerVersion.
        /// </summary>
        const string Version = "2.0.0";
        /// <summary>
        /// MaxJsonLength caps the text length the serializer accepts, both when serializing and
        /// when deserializing, at 300000 characters; longer reports or config files make it throw.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 300000 };
        /// <summary>
        /// Loaded once, at construction. It is empty when rules.json is missing or unreadable, and
        /// then no device is flagged by a rule.
        /// </summary>
        readonly List<ReviewRule> rules;
        readonly TextBox sessionBox = new TextBox();
        readonly CheckBox consentBox = new CheckBox();
        readonly Button scanButton = new Button();
        readonly Button exportButton = new Button();
        readonly Button sendButton = new Button();
        readonly Label statusTitle = new Label();
        readonly Label statusDetail = new Label();
        readonly Label secureBootValue = new Label();
        readonly Label tpmValue = new Label();
        readonly Label testSigningValue = new Label();
        readonly ListView deviceList = new ListView();
        readonly Timer monitorTimer = new Timer();
        /// <summary>
        /// IDs found by the first pass. They are compared case-insensitively, so two IDs that
        /// differ only in letter case count as one device.
        /// </summary>
        HashSet<string> baselineIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by timer ticks and cleared only when a new first pass starts. It can therefore
        /// count devices that disappeared again before finalization.
        /// </summary>
        HashSet<string> addedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<DeviceResult> lastResults = new List<DeviceResult>();
        SecurityResult lastSecurity = new SecurityResult();
        /// <summary>
        /// True between a first pass whose initial report was accepted and the finalizing pass. It
        /// selects the branch taken by the scan button.
        /// </summary>
        bool monitoring;
        /// <summary>
        /// Gates export and sending. The finalizing pass sets it and the next first pass clears it,
        /// so an export button left enabled after restarting does nothing.
        /// </summary>
        bool finalized;

        public MainForm()
        {
            rules = LoadRules();
            Text = "PELRIVEX Arena · FairPlay Check";
            ClientSize = new Size(1080, 730);
            MinimumSize = new Size(900, 650);
            BackColor = Color.FromArgb(9, 7, 6);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterScreen;
            BuildInterface();
            // The interval is in milliseconds, so the timer ticks every 30 seconds. The Windows
            // Forms timer raises Tick on the UI thread, which is why MonitorDevices and
            // SendHeartbeat can write labels directly.
            monitorTimer.Interval = 30000;
            monitorTimer.Tick += async delegate
            {
                MonitorDevices();
                await SendHeartbeat(false);
            };
            // Stops further ticks, and with them further heartbeats, once the window starts
            // closing.
            FormClosing += delegate { monitorTimer.Stop(); };
        }

        /// <summary>
        /// Lays out three top-docked panels, a device list that fills the middle, and a bottom
        /// notice. The buttons are wired to the scan, export and send handlers.
        /// </summary>
        void BuildInterface()
        {
            var header = new Panel { Dock = DockStyle.Top, Height = 84, Padding = new Padding(28, 18, 28, 12), BackColor = Color.FromArgb(16, 10, 8) };
            var kicker = new Label { Text = "PELRIVEX ARENA  ·  FAIRPLAY CHECK", ForeColor = Color.FromArgb(255, 90, 20), Font = new Font("Segoe UI", 15F, FontStyle.Bold), AutoSize = true, Location = new Point(28, 18) };
            var small = new Label { Text = "Contrôle volontaire avant-match · aucune interaction avec Call of Duty", ForeColor = Color.FromArgb(135, 145, 154), AutoSize = true, Location = new Point(31, 49) };
            header.Controls.Add(kicker); header.Controls.Add(small); Controls.Add(header);

            var entry = new Panel { Dock = DockStyle.Top, Height = 135, Padding = new Padding(28, 20, 28, 12), BackColor = Color.FromArgb(24, 14, 10) };
            var label = new Label { Text = "CODE TEMPORAIRE FOURNI PAR L'ARBITRE", ForeColor = Color.FromArgb(150, 158, 166), AutoSize = true, Location = new Point(28, 20) };
            sessionBox.Location = new Point(28, 44); sessionBox.Size = new Size(620, 30); sessionBox.Font = new Font("Consolas", 11F);
            sessionBox.BackColor = Color.FromArgb(10, 7, 6); sessionBox.ForeColor = Color.FromArgb(255, 240, 220); sessionBox.BorderStyle = BorderStyle.FixedSingle;
            consentBox.Text = "J'ai lu la notice et je consens à ce contrôle pour le match concerné."; consentBox.AutoSize = true; consentBox.Location = new Point(28, 84); consentBox.ForeColor = Color.FromArgb(210, 216, 221);
            scanButton.Text = "Démarrer le contrôle"; StyleButton(scanButton, true); scanButton.Location = new Point(680, 40); scanButton.Size = new Size(175, 42); scanButton.Click += async delegate { await ScanClicked(); };
            exportButton.Text = "Exporter"; StyleButton(exportButton, false); exportButton.Location = new Point(865, 40); exportButton.Size = new Size(90, 42); exportButton.Enabled = false; exportButton.Click += delegate { ExportReport(); };
            sendButton.Text = "Envoyer à PELRIVEX Arena"; StyleButton(sendButton, false); sendButton.Location = new Point(680, 88); sendButton.Size = new Size(275, 35); sendButton.Enabled = false; sendButton.Click += async delegate { await SendReport(); };
            entry.Controls.AddRange(new Control[] { label, sessionBox, consentBox, scanButton, exportButton, sendButton }); Controls.Add(entry);

            var status = new Panel { Dock = DockStyle.Top, Height = 78, Padding = new Padding(28, 15, 28, 8), BackColor = Color.FromArgb(16, 10, 8) };
            statusTitle.Text = "Prêt pour le contrôle"; statusTitle.Font = new Font("Segoe UI", 12F, FontStyle.Bold); statusTitle.AutoSize = true; statusTitle.Location = new Point(28, 14);
            statusDetail.Text = "Le premier passage établit la liste initiale. Le second finalise le rapport."; statusDetail.ForeColor = Color.FromArgb(130, 140, 149); statusDetail.AutoSize = true; statusDetail.Location = new Point(29, 43);
            var chipRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Location = new Point(660, 17), WrapContents = false };
            chipRow.Controls.Add(SecurityChip("SECURE BOOT", secureBootValue)); chipRow.Controls.Add(SecurityChip("TPM", tpmValue)); chipRow.Controls.Add(SecurityChip("MODE TEST", testSigningValue));
            status.Controls.AddRange(new Control[] { statusTitle, statusDetail, chipRow }); Controls.Add(status);

            deviceList.Dock = DockStyle.Fill; deviceList.View = View.Details; deviceList.FullRowSelect = true; deviceList.GridLines = true;
            deviceList.BackColor = Color.FromArgb(10, 7, 6); deviceList.ForeColor = Color.FromArgb(255, 240, 220); deviceList.BorderStyle = BorderStyle.None;
            deviceList.Columns.Add("Résultat", 115); deviceList.Columns.Add("Périphérique", 330); deviceList.Columns.Add("Classe", 115); deviceList.Columns.Add("Motif", 470);
            Controls.Add(deviceList);

            var safety = new Label { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(28, 15, 20, 8), Text = "Important : une alerte exige une vérification humaine et ne constitue jamais, à elle seule, une preuve de triche.", ForeColor = Color.FromArgb(255, 183, 133), BackColor = Color.FromArgb(35, 18, 12) };
            Controls.Add(safety);
            // Docking is laid out from the back of the z-order forward. Sending entry and then
            // header to the back puts header at the very top, with entry below it and status below
            // that. Bringing the list to the front makes it fill only the space the docked panels
            // leave.
            deviceList.BringToFront(); entry.SendToBack(); header.SendToBack();
        }

        /// <summary>
        /// Primary buttons get the accent fill and no border. Secondary buttons get a dark fill
        /// with a one-pixel border.
        /// </summary>
        static void StyleButton(Button button, bool primary)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.FlatAppearance.BorderColor = Color.FromArgb(70, 80, 88);
            button.Cursor = Cursors.Hand;
            button.BackColor = primary ? Color.FromArgb(255, 90, 20) : Color.FromArgb(47, 27, 20);
            button.ForeColor = primary ? Color.FromArgb(20, 8, 4) : Color.FromArgb(255, 240, 220);
            button.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        }

        /// <summary>
        /// Puts a label owned by the form into a titled tile and resets its text to the pending
        /// state. RenderSecurity later rewrites that same label.
        /// </summary>
        static Control SecurityChip(string title, Label value)
        {
            var chip = new Panel { Width = 120, Height = 44, Margin = new Padding(4), BackColor = Color.FromArgb(43, 24, 17) };
            chip.Controls.Add(new Label { Text = title, AutoSize = true, Location = new Point(9, 6), ForeColor = Color.FromArgb(115, 125, 133), Font = new Font("Consolas", 7F) });
            value.Text = "EN ATTENTE"; value.AutoSize = true; value.Location = new Point(9, 23); value.ForeColor = Color.FromArgb(180, 187, 193); value.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            chip.Controls.Add(value); return chip;
        }

        /// <summary>
        /// Handles both phases of the check. Consent is checked again on every click. Both reads
        /// run on the thread pool, and each await resumes on the UI thread, so labels can be
        /// updated afterwards.
        /// </summary>
        async Task ScanClicked()
        {
            if (!consentBox.Checked) { MessageBox.Show("Le consentement du joueur est requis.", "PELRIVEX Arena", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return; }
            scanButton.Enabled = false;
            statusTitle.Text = monitoring ? "Finalisation du contrôle…" : "Contrôle initial…";
            statusDetail.Text = "Lecture des informations rendues visibles par Windows, en mode lecture seule.";
            try
            {
                lastSecurity = await Task.Run(() => ReadSecurity());
                List<DeviceResult> results = await Task.Run(() => ScanDevices());
                if (!monitoring)
                {
                    // The baseline is stored before the initial report is posted. If posting
                    // throws, for example because of a malformed code or a missing portal setting,
                    // monitoring stays false and the timer is not started. The next click then
                    // repeats the first pass with a fresh baseline.
                    baselineIds = new HashSet<string>(results.Select(delegate(DeviceResult x) { return x.RawId; }), StringComparer.OrdinalIgnoreCase);
                    addedIds.Clear(); finalized = false; lastResults = results;
                    await SendCurrentReport(false); monitoring = true;
                    statusTitle.Text = "VERT · Application connectée";
                    statusDetail.Text = "Obligatoire : laissez l'application ouverte et connectée pendant tout le match.";
                    await SendHeartbeat(false);
                    monitorTimer.Start();
                    scanButton.Text = "Finaliser le contrôle";
                }
                else
                {
                    monitorTimer.Stop(); monitoring = false; finalized = true;
                    // Relabels only devices that are in this rescan and in addedIds, overriding
                    // any rule reason. Example: baseline {A, B}, a tick sees C, and the rescan
                    // returns A, B, C; C is relabelled while the count shows 1. Because
                    // ScanDevices sorted the list before this relabel, C keeps its name-based
                    // position.
                    foreach (DeviceResult item in results.Where(delegate(DeviceResult x) { return addedIds.Contains(x.RawId); }))
                    {
                        item.status = "À examiner"; item.reason = "Périphérique apparu après le contrôle initial. Vérification physique nécessaire.";
                    }
                    scanButton.Text = "Recommencer";
                    statusTitle.Text = addedIds.Count > 0 ? "Changement détecté pendant la session" : "Contrôle finalisé";
                    statusDetail.Text = addedIds.Count > 0 ? addedIds.Count + " périphérique(s) apparu(s) depuis le contrôle initial." : "Le rapport peut maintenant être exporté ou envoyé à PELRIVEX Arena.";
                    exportButton.Enabled = true; sendButton.Enabled = true;
                }
                // Both branches replace lastResults, so export and send always use the latest
                // scan.
                lastResults = results; RenderResults(); RenderSecurity();
            }
            catch (Exception ex)
            {
                // Any failure reaches this point: a WMI query, an invalid rule pattern, a
                // malformed session code, or a refused or unreachable portal. The finally block
                // always re-enables the button.
                statusTitle.Text = "Contrôle impossible"; statusDetail.Text = ex.Message;
                MessageBox.Show(ex.Message, "PELRIVEX Arena", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { scanButton.Enabled = true; }
        }

        /// <summary>
        /// Called on every tick. It adds present relevant IDs that are missing from the baseline
        /// and never removes any. Errors are swallowed, so a failed WMI query leaves the state
        /// unchanged and the heartbeat that follows still runs.
        /// </summary>
        void MonitorDevices()
        {
            try
            {
                HashSet<string> current = ReadPresentDeviceIds();
                foreach (string id in current) { if (!baselineIds.Contains(id)) { addedIds.Add(id); } }
                if (addedIds.Count > 0)
                {
                    statusTitle.Text = "Changement matériel observé";
                    statusDetail.Text = addedIds.Count + " nouveau(x) périphérique(s) sera/seront examiné(s) à la finalisation.";
                }
            }
            catch { }
        }

        /// <summary>
        /// Full pass used by both clicks. It applies the same Win32_PnPEntity query and relevance
        /// filter as ReadPresentDeviceIds, so the IDs of both reads can be compared.
        /// </summary>
        List<DeviceResult> ScanDevices()
        {
            var all = new List<DeviceResult>();
            using (var searcher = new ManagementObjectSearcher("SELECT Name, PNPClass, PNPDeviceID FROM Win32_PnPEntity"))
            using (var found = searcher.Get())
            {
                foreach (ManagementObject item in found)
                {
                    string name = Convert.ToString(item["Name"]);
                    string cls = Convert.ToString(item["PNPClass"]);
                    string id = Convert.ToString(item["PNPDeviceID"]);
                    // Entries without an ID are skipped, because the ID is the key for the
                    // baseline comparison and the hash.
                    if (!IsRelevant(name, cls) || string.IsNullOrWhiteSpace(id)) { continue; }
                    // The first rule in file order whose pattern matches the name, a space and the
                    // ID, ignoring case, wins. A null name becomes empty, so the tested text then
                    // starts with a space. A pattern that is not a valid regex throws, and the
                    // scan fails.
                    ReviewRule matched = rules.FirstOrDefault(delegate(ReviewRule rule) { return Regex.IsMatch((name ?? "") + " " + id, rule.pattern, RegexOptions.IgnoreCase); });
                    // The raw ID stays in memory for comparisons only. Reports carry its SHA-256
                    // hash instead.
                    all.Add(new DeviceResult {
                        status = matched == null ? "Non évalué" : "À examiner",
                        name = string.IsNullOrWhiteSpace(name) ? "Périphérique sans nom" : name,
                        @class = cls,
                        reason = matched == null ? "Aucune correspondance locale. Ce résultat ne garantit pas la conformité." : matched.reason,
                        deviceIdSha256 = Sha256(id),
                        RawId = id
                    });
                }
            }
            // Flagged devices come first, then all devices are ordered by name with the default
            // string comparer.
            return all.OrderBy(delegate(DeviceResult x) { return x.status == "À examiner" ? 0 : 1; }).ThenBy(delegate(DeviceResult x) { return x.name; }).ToList();
        }

        /// <summary>
        /// Substring test of lowercase keywords against the name and class joined together.
        /// Example: name "Souris HID" and class "HIDClass" give "souris hid hidclass", which
        /// contains "hid". Because any containing text matches, generic USB hubs and controllers
        /// qualify too.
        /// </summary>
        static bool IsRelevant(string name, string cls)
        {
            string value = ((name ?? "") + " " + (cls ?? "")).ToLowerInvariant();
            return new[] { "hid", "keyboard", "mouse", "usb", "bluetooth", "controller", "gamepad", "joystick", "xbox", "dualshock", "dualsense", "clavier", "souris", "input" }.Any(value.Contains);
        }

        /// <summary>
        /// Lighter read used by the timer. It returns only the IDs, filtered exactly as ScanDevices
        /// filters them.
        /// </summary>
        static HashSet<string> ReadPresentDeviceIds()
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var searcher = new ManagementObjectSearcher("SELECT PNPDeviceID, Name, PNPClass FROM Win32_PnPEntity"))
            using (var found = searcher.Get())
            {
                foreach (ManagementObject item in found)
                {
                    string id = Convert.ToString(item["PNPDeviceID"]);
                    string name = Convert.ToString(item["Name"]);
                    string cls = Convert.ToString(item["PNPClass"]);
                    if (!string.IsNullOrWhiteSpace(id) && IsRelevant(name, cls)) { result.Add(id); }
                }
            }
            return result;
        }

        /// <summary>
        /// Three independent probes, each in its own try block. A probe that fails or finds nothing
        /// leaves its value null, which is shown as unknown.
        /// </summary>
        static SecurityResult ReadSecurity()
        {
            bool? secureBoot = null; bool? tpmReady = null; bool? testSigning = null;
            // The value 1 means Secure Boot is on; any other number means off. A missing key or
            // value leaves the result null.
            try { using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State")) { object value = key == null ? null : key.GetValue("UEFISecureBootEnabled"); if (value != null) { secureBoot = Convert.ToInt32(value) == 1; } } } catch { }
            // Only the first Win32_Tpm instance is read. The TPM counts as ready only when it is
            // both activated and enabled. When there is no instance, the result stays null.
            try { using (var searcher = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftTpm", "SELECT IsActivated_InitialValue, IsEnabled_InitialValue FROM Win32_Tpm")) using (var values = searcher.Get()) { foreach (ManagementObject item in values) { tpmReady = Convert.ToBoolean(item["IsActivated_InitialValue"]) && Convert.ToBoolean(item["IsEnabled_InitialValue"]); break; } } } catch { }
            try
            {
                var psi = new ProcessStartInfo("bcdedit.exe", "/enum {current}") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // stall the child. If the process is still running after 3000 ms, reading ExitCode
                // throws and the result stays null. A successful run with no testsigning line
                // yields false, not unknown. A line with a localized yes word such as "Yes" or
                // "oui" yields true.
                using (var process = Process.Start(psi)) { string output = process.StandardOutput.ReadToEnd(); process.WaitForExit(3000); if (process.ExitCode == 0) { string line = output.Split('\n').FirstOrDefault(delegate(string x) { return x.IndexOf("testsigning", StringComparison.OrdinalIgnoreCase) >= 0; }); testSigning = line != null && Regex.IsMatch(line, @"\b(yes|oui|on|activé|active)\b", RegexOptions.IgnoreCase); } }
            }
            catch { }
            return new SecurityResult { secureBoot = secureBoot, tpmReady = tpmReady, testSigning = testSigning };
        }

        /// <summary>
        /// Rebuilds every row from lastResults in the column order status, device, class, reason.
        /// Flagged rows are tinted.
        /// </summary>
        void RenderResults()
        {
            deviceList.Items.Clear();
            foreach (DeviceResult item in lastResults)
            {
                var row = new ListViewItem(item.status);
                row.SubItems.Add(item.name); row.SubItems.Add(item.@class); row.SubItems.Add(item.reason);
                if (item.status == "À examiner") { row.ForeColor = Color.FromArgb(255, 183, 133); }
                deviceList.Items.Add(row);
            }
        }

        void RenderSecurity()
        {
            SetSecurityLabel(secureBootValue, lastSecurity.secureBoot, false);
            SetSecurityLabel(tpmValue, lastSecurity.tpmReady, false);
            SetSecurityLabel(testSigningValue, lastSecurity.testSigning, true);
        }

        /// <summary>
        /// Maps the three states to text: null becomes unknown. With inverse set, true is the bad
        /// value. Example: test signing on gives ok = false, so the chip shows the review text.
        /// </summary>
        static void SetSecurityLabel(Label label, bool? value, bool inverse)
        {
            if (!value.HasValue) { label.Text = "INCONNU"; label.ForeColor = Color.FromArgb(255, 183, 133); return; }
            bool ok = inverse ? !value.Value : value.Value;
            label.Text = ok ? "OK" : "À EXAMINER";
            label.ForeColor = ok ? Color.FromArgb(255, 112, 48) : Color.FromArgb(255, 183, 133);
        }

        /// <summary>
        /// Builds an anonymous object that the serializer turns into the report JSON. Only hashes
        /// of device IDs are included. Without credentials, as for export, challengeId and token
        /// are empty strings. With them, ParseCredential may throw.
        /// </summary>
        object BuildReport(bool includeCredential)
        {
            string challengeId = ""; string token = "";
            if (includeCredential) { ParseCredential(out challengeId, out token); }
            return new
            {
                challengeId = challengeId,
                token = token,
                schema = "pelrivex-fairplay-report-v2",
                checkerVersion = Version,
                createdAtUtc = DateTime.UtcNow.ToString("o"),
                completed = true,
                security = lastSecurity,
                deviceObservations = new { initialDevices = baselineIds.Count, newDevices = addedIds.Count, finalized = finalized },
                results = lastResults.Select(delegate(DeviceResult item) { return new { status = item.status, name = item.name, @class = item.@class, reason = item.reason, deviceIdSha256 = item.deviceIdSha256 }; }).ToArray(),
                safety = new[] { "Aucun accès au jeu, à sa mémoire, à son trafic ou à RICOCHET.", "Une alerte exige une vérification humaine.", "Une absence d'alerte ne garantit pas l'absence de dispositif dissimulé." }
            };
        }

        /// <summary>
        /// Splits the trimmed code at its first dot. "ab.xyz" gives id "ab" and token "xyz", and
        /// "a.b.c" gives id "a" and token "b.c". ".xyz" (dot at 0) and "ab." (dot last) both throw.
        /// </summary>
        void ParseCredential(out string challengeId, out string token)
        {
            string value = sessionBox.Text.Trim();
            int separator = value.IndexOf('.');
            if (separator < 1 || separator == value.Length - 1) { throw new InvalidOperationException("Le code de session doit être au format identifiant.jeton."); }
            challengeId = value.Substring(0, separator); token = value.Substring(separator + 1);
        }

        /// <summary>
        /// Returns silently before finalization. Otherwise it writes the report without
        /// credentials, plus a hash file beside it.
        /// </summary>
        void ExportReport()
        {
            if (!finalized) { return; }
            using (var dialog = new SaveFileDialog { Filter = "Rapport JSON (*.json)|*.json", FileName = "pelrivex-fairplay-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json" })
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    string content = json.Serialize(BuildReport(false));
                    File.WriteAllText(dialog.FileName, content, new UTF8Encoding(false));
                    // The hash file holds the hex digest, two spaces and the file name, the layout
                    // used by sha256sum checks. Both files are written without a byte-order mark,
                    // so the digest of the string equals the digest of the report file's bytes.
                    File.WriteAllText(dialog.FileName + ".sha256.txt", Sha256(content) + "  " + Path.GetFileName(dialog.FileName), new UTF8Encoding(false));
                    MessageBox.Show("Rapport local et empreinte SHA-256 créés.", "PELRIVEX Arena", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Returns unless the check is finalized and consent is still ticked. The button stays
        /// disabled after a successful send and is re-enabled only when sending fails.
        /// </summary>
        async Task SendReport()
        {
            if (!finalized || !consentBox.Checked) { return; }
            sendButton.Enabled = false;
            // Posts the final report first, then the finish heartbeat. A failing finish heartbeat
            // is swallowed inside SendHeartbeat and changes no label.
            try { await SendCurrentReport(true); await SendHeartbeat(true); sendButton.Text = "Rapport envoyé"; }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Envoi impossible", MessageBoxButtons.OK, MessageBoxIcon.Error); sendButton.Enabled = true; }
        }

        /// <summary>
        /// Throws when portal.json is missing or unreadable, when its URL is empty, or when the URL
        /// still contains the A_REMPLACER marker. A refusal message includes the portal's response
        /// body.
        /// </summary>
        async Task SendCurrentReport(bool showSuccess)
        {
            PortalConfig config = LoadPortalConfig();
            if (config == null || string.IsNullOrWhiteSpace(config.portalBaseUrl) || config.portalBaseUrl.Contains("A_REMPLACER")) { throw new InvalidOperationException("L'adresse du portail PELRIVEX Arena n'est pas encore configurée."); }
            string content = json.Serialize(BuildReport(true));
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            using (var body = new StringContent(content, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await client.PostAsync(config.portalBaseUrl.TrimEnd('/') + "/api/reports", body))
            {
                string text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) { throw new InvalidOperationException("Le portail a refusé le rapport : " + text); }
                if (showSuccess)
                {
                    var obj = json.DeserializeObject(text) as Dictionary<string, object>;
                    // Uses reportId from the JSON response object when present; otherwise it falls
                    // back to the word "reçu".
                    string id = obj != null && obj.ContainsKey("reportId") ? Convert.ToString(obj["reportId"]) : "reçu";
                    statusTitle.Text = "Rapport final transmis à PELRIVEX Arena";
                    statusDetail.Text = "Référence : " + id;
                }
            }
        }

        /// <summary>
        /// Sends a pulse, or a finish signal, with the parsed credentials. Every error is caught,
        /// including a malformed code or a null config. A failed pulse switches the status to the
        /// lost-connection state, while a failed finish changes nothing.
        /// </summary>
        async Task SendHeartbeat(bool finish)
        {
            try
            {
                ParseCredential(out string challengeId, out string token);
                PortalConfig config = LoadPortalConfig();
                string content = json.Serialize(new { challengeId = challengeId, token = token, action = finish ? "finish" : "pulse" });
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                using (var body = new StringContent(content, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await client.PostAsync(config.portalBaseUrl.TrimEnd('/') + "/api/fairplay/heartbeat", body))
                {
                    if (!response.IsSuccessStatusCode) { throw new InvalidOperationException("Signal de présence refusé."); }
                    // Restores the connected status only when the title currently shows the
                    // lost-connection state. Other titles, such as the hardware-change notice, are
                    // left unchanged.
                    if (!finish && statusTitle.Text.StartsWith("ORANGE")) { statusTitle.Text = "VERT · Application connectée"; statusDetail.Text = "Obligatoire : laissez l'application ouverte et connectée pendant tout le match."; }
                }
            }
            catch
            {
                if (!finish) { statusTitle.Text = "ORANGE · Connexion perdue"; statusDetail.Text = "La participation est bloquée tant que l'application n'est pas reconnectée."; }
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the string and returns 64 lowercase hex characters, two per
        /// byte.
        /// </summary>
        static string Sha256(string value)
        {
            using (SHA256 sha = SHA256.Create()) { return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(delegate(byte b) { return b.ToString("x2"); })); }
        }

        T ReadJsonFile<T>(string name)
        {
            // The path is resolved against the executable's folder, not the current working
            // directory.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            return json.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
        }

        List<ReviewRule> LoadRules()
        {
            // Any read or parse failure, and a file without reviewRules, gives an empty rule list
            // instead of an error.
            try { RuleSet set = ReadJsonFile<RuleSet>("rules.json"); return set.reviewRules ?? new List<ReviewRule>(); }
            catch { return new List<ReviewRule>(); }
        }

        PortalConfig LoadPortalConfig()
        {
            // A missing or invalid file returns null. SendCurrentReport turns that into a message,
            // and SendHeartbeat's catch treats it as a lost connection.
            try { return ReadJsonFile<PortalConfig>("portal.json"); }
            catch { return null; }
        }
    }
}
