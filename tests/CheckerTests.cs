using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using TelriRa;
using Xunit;

namespace FairPlay.Tests
{
    /// <summary>
    /// xUnit creates this once for CheckerTests and disposes it after the last test, so the thread,
    /// folder, variables and portal process are shared; a test that changes them must restore them,
    /// as the refusal test does by restarting the portal.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public readonly string Machine = Path.Combine(Path.GetTempPath(), "fairplay-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Mono's file registry keeps a key's values in values.xml inside a folder per key, so this
        /// file holds the SecureBoot\State values once MONO_REGISTRY_PATH names the registry
        /// folder.
        /// </summary>
        public const string SecureBoot = "registry/LocalMachine/system/currentcontrolset/control/secureboot/state/values.xml";
        /// <summary>
        /// Written from the portal's output thread, so every access locks the list itself.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        public Control Ui;
        Process process;

        public StandIns()
        {
            // The loop thread signals once Ui has a handle, which CreateControl forces, because
            // Invoke on a control without one throws; Application.Run then pumps messages for
            // every form the tests open.
            var ready = new ManualResetEventSlim();
            var ui = new Thread(delegate() { Ui = new Control(); Ui.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            // The apartment must be set before Start; the save dialog needs STA.
            ui.SetApartmentState(ApartmentState.STA); ui.Start();
            Assert.True(ready.Wait(10000));
            // CreateDirectory makes every missing parent, so this also creates Machine itself.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Machine, SecureBoot)));
            // match.jeton is the only session code the portal accepts.
            File.WriteAllText(Path.Combine(Machine, "codes.txt"), "match.jeton\n");
            // The checker's WMI queries read their JSON files from Machine through this variable.
            Environment.SetEnvironmentVariable("STUB_MACHINE_DIR", Machine);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Machine, "registry"));
            // Prepends ../../../../stubs, relative to the test binaries, with the Unix separator,
            // so programs started by name are looked up there first.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH"));
            Start();
        }

        /// <summary>
        /// Returns only after the portal's first console line, the banner it prints once its
        /// listener has started, so requests are accepted from then on; port 5058 matches
        /// portal.json.
        /// </summary>
        public void Start()
        {
            var ready = new ManualResetEventSlim();
            process = Process.Start(new ProcessStartInfo("mono", "portal.exe http://127.0.0.1:5058/ " + Machine + "/codes.txt " + Machine + "/reports") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            // Every line, including the null that marks the end of output, is stored under the
            // lock; only the first Set matters.
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { lock (Lines) { Lines.Add(e.Data); } ready.Set(); };
            process.BeginOutputReadLine();
            Assert.True(ready.Wait(10000));
        }

        public void Stop() { process.Kill(); process.WaitForExit(); }

        /// <summary>
        /// Stops the portal before deleting the folder it writes into; ExitThread must run on the
        /// loop thread, hence Invoke.
        /// </summary>
        public void Dispose() { Stop(); Directory.Delete(Machine, true); Ui.Invoke((Action)Application.ExitThread); }
    }

    /// <summary>
    /// deviceObservations stays a dictionary, so JavaScriptSerializer returns its numbers as boxed
    /// int and its flags as bool, which is why the asserts compare with 1 and true.
    /// </summary>
    sealed class Report
    {
        public string challengeId { get; set; }
        public Dictionary<string, object> deviceObservations { get; set; }
        public List<DeviceResult> results { get; set; }
    }

    public sealed class CheckerTests : IClassFixture<StandIns>, IDisposable
    {
        /// <summary>
        /// The keyboard entry's device ID; the first-pass report must carry its SHA-256.
        /// </summary>
        const string Keyboard = "HID\\VID_046D&PID_C31C\\1";
        readonly StandIns standIns;
        readonly string reports;
        MainForm form;

        /// <summary>
        /// Runs before each test. The reports folder exists because the portal creates it before
        /// printing the banner that Start waits for.
        /// </summary>
        public CheckerTests(StandIns standIns)
        {
            this.standIns = standIns;
            reports = Path.Combine(standIns.Machine, "reports");
            foreach (string file in Directory.GetFiles(reports)) { File.Delete(file); }
            lock (standIns.Lines) { standIns.Lines.Clear(); }
            // Some tests delete or overwrite this file, so each test writes it back.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal.json"), "{\"portalBaseUrl\": \"http://127.0.0.1:5058\"}");
            // Baseline: three devices, TPM activated and enabled, test signing Non and Secure Boot
            // value 1.
            Devices("");
            Machine("Win32_Tpm.json", "[{\"IsActivated_InitialValue\": true, \"IsEnabled_InitialValue\": true}]");
            Machine("bcdedit.txt", "identificateur {current}\ntestsigning Non\n");
            Machine(StandIns.SecureBoot, "<values><value name=\"UEFISecureBootEnabled\" type=\"int\">1</value></values>");
        }

        /// <summary>
        /// name is relative to Machine and may hold folders, which must already exist.
        /// </summary>
        void Machine(string name, string content) { File.WriteAllText(Path.Combine(standIns.Machine, name), content); }

        /// <summary>
        /// added is spliced in after the third object, so it must be empty or start with a comma.
        /// Replace doubles each backslash so the JSON decodes back to Keyboard: HID\VID_046D… is
        /// written HID\\VID_046D….
        /// </summary>
        void Devices(string added)
        {
            Machine("Win32_PnPEntity.json", "[{\"Name\": \"Clavier HID\", \"PNPClass\": \"Keyboard\", \"Status\": \"Degraded\", \"PNPDeviceID\": \"" + Keyboard.Replace("\\", "\\\\") + "\"}," +
                "{\"Name\": \"Cronus Zen\", \"PNPClass\": \"HIDClass\", \"Status\": \"OK\", \"PNPDeviceID\": \"USB\\\\VID_2508&PID_0001\\\\1\"}," +
                "{\"Name\": \"Realtek High Definition Audio\", \"PNPClass\": \"MEDIA\", \"Status\": \"OK\", \"PNPDeviceID\": \"HDAUDIO\\\\FUNC_01\\\\1\"}" + added + "]");
        }

        /// <summary>
        /// The loop thread must own the form so its handlers and timer run there.
        /// </summary>
        void Open(string code)
        {
            form = (MainForm)standIns.Ui.Invoke((Func<object>)delegate { var opened = new MainForm(); opened.Show(); return opened; });
            Enter(code, true);
        }

        public void Dispose()
        {
            if (form != null) { form.Invoke((Action)form.Close); }
        }

        /// <summary>
        /// Reads a private field by name; an unknown name makes GetField return null and the call
        /// throw. Inside Text or Enter this is already on the form's thread, where Invoke runs the
        /// delegate directly.
        /// </summary>
        T Field<T>(string name)
        {
            return (T)form.Invoke((Func<object>)delegate { return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); });
        }

        string Text(string name) { return (string)form.Invoke((Func<string>)delegate { return Field<Control>(name).Text; }); }

        void Enter(string code, bool consent) { form.Invoke((Action)delegate { Field<TextBox>("sessionBox").Text = code; Field<CheckBox>("consentBox").Checked = consent; }); }

        IAsyncResult Begin(string method)
        {
            return form.BeginInvoke((Func<object>)delegate { return typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null); });
        }

        /// <summary>
        /// EndInvoke waits until the handler returns its Task, then the test waits up to 20 s on
        /// that Task, so the method must return one.
        /// </summary>
        void Run(string method) { Assert.True(((Task)form.EndInvoke(Begin(method))).Wait(20000)); }

        /// <summary>
        /// The box is closed before EndInvoke: if the handler shows it before returning its Task,
        /// ending the call first would wait on a box nobody closes.
        /// </summary>
        void RunAnswered(string method)
        {
            IAsyncResult call = Begin(method);
            Form box = Dialog();
            form.Invoke((Action)box.Close);
            Assert.True(((Task)form.EndInvoke(call)).Wait(20000));
        }

        /// <summary>
        /// Polls for a visible open form other than the checker's, so the dialogs answered here
        /// must be listed in Application.OpenForms.
        /// </summary>
        Form Dialog()
        {
            Form open = null;
            Assert.True(Eventually(delegate { return (open = (Form)form.Invoke((Func<Form>)delegate { return Application.OpenForms.Cast<Form>().FirstOrDefault(delegate(Form f) { return f != form && f.Visible; }); })) != null; }));
            return open;
        }

        /// <summary>
        /// Checks up to 200 times, 50 ms apart (about 10 s), then once more and returns that last
        /// answer, so done must stay true once it turns true.
        /// </summary>
        static bool Eventually(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++) { Thread.Sleep(50); }
            return done();
        }

        /// <summary>
        /// Depth first, each control before its descendants, to reach controls nested in the save
        /// dialog.
        /// </summary>
        static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(delegate(Control c) { return new[] { c }.Concat(All(c)); });
        }

        static Report Stored(string path) { return new JavaScriptSerializer().Deserialize<Report>(File.ReadAllText(path)); }

        /// <summary>
        /// Lowercase hex of the UTF-8 bytes' digest, 64 characters.
        /// </summary>
        static string Sha256(string value)
        {
            using (SHA256 sha = SHA256.Create()) { return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(delegate(byte b) { return b.ToString("x2"); })); }
        }

        /// <summary>
        /// Exact match on the portal's log line: status, path, challenge identifier, detail.
        /// </summary>
        bool Heard(string line) { lock (standIns.Lines) { return standIns.Lines.Contains(line); } }

        /// <summary>
        /// 100 ms ticks let monitoring changes appear well within Eventually's window.
        /// </summary>
        void FastMonitor() { form.Invoke((Action)delegate { Field<System.Windows.Forms.Timer>("monitorTimer").Interval = 100; }); }

        /// <summary>
        /// After a first pass, a fourth device is added and the test waits for the monitor to
        /// notice it; the next click is then the finalizing one.
        /// </summary>
        void Finalized()
        {
            Open("match.jeton");
            Run("ScanClicked");
            Devices(",{\"Name\": \"Manette sans fil\", \"PNPClass\": \"HIDClass\", \"Status\": \"OK\", \"PNPDeviceID\": \"USB\\\\VID_1234\\\\9\"}");
            FastMonitor();
            Assert.True(Eventually(delegate { return Text("statusTitle") == "Changement matériel observé"; }));
            Run("ScanClicked");
        }

        [Fact]
        public void FirstPassSendsTheInitialReportAndConnects()
        {
            Open("match.jeton");
            Run("ScanClicked");
            Assert.Equal("VERT · Application connectée", Text("statusTitle"));
            Assert.Equal("Finaliser le contrôle", Text("scanButton"));
            // The first pass stores exactly one report, whose challengeId is the code's part
            // before the dot.
            Report report = Stored(Directory.GetFiles(reports).Single());
            Assert.Equal("match", report.challengeId);
            // Order matters, and the audio entry is not among the results.
            Assert.Equal(new[] { "Cronus Zen", "Clavier HID" }, report.results.Select(delegate(DeviceResult d) { return d.name; }));
            Assert.Equal("À examiner", report.results[0].status);
            Assert.StartsWith("Adaptateur Cronus", report.results[0].reason);
            Assert.Equal("Non évalué", report.results[1].status);
            Assert.Equal(Sha256(Keyboard), report.results[1].deviceIdSha256);
            Assert.True(Heard("200 /api/fairplay/heartbeat match pulse"));
            Assert.True((bool)form.Invoke((Func<object>)delegate
            {
                // Top-level controls sorted by Top must be header, session row, status row and
                // device list; Zip pairs each with the next, and none of the three pairs may
                // overlap.
                Control[] rows = form.Controls.Cast<Control>().OrderBy(delegate(Control c) { return c.Top; }).ToArray();
                return rows[0].Controls[0].Text == "PELRIVEX ARENA  ·  FAIRPLAY CHECK" && rows[1] == Field<TextBox>("sessionBox").Parent && rows[2] == Field<Label>("statusTitle").Parent && rows[3] == Field<ListView>("deviceList")
                    && rows.Zip(rows.Skip(1), delegate(Control above, Control below) { return above.Bottom <= below.Top; }).All(delegate(bool apart) { return apart; });
            }));
        }

        [Fact]
        public void DeviceAddedDuringTheMatchIsFlaggedAtFinalization()
        {
            Finalized();
            Assert.Equal("Changement détecté pendant la session", Text("statusTitle"));
            // Column 1 is the name, column 0 the status, column 3 the reason; Single fails unless
            // exactly one row shows the added device.
            ListViewItem row = (ListViewItem)form.Invoke((Func<object>)delegate { return Field<ListView>("deviceList").Items.Cast<ListViewItem>().Single(delegate(ListViewItem r) { return r.SubItems[1].Text == "Manette sans fil"; }); });
            Assert.Equal("À examiner", row.Text);
            Assert.StartsWith("Périphérique apparu après le contrôle initial.", row.SubItems[3].Text);
            Assert.True(Field<Button>("exportButton").Enabled && Field<Button>("sendButton").Enabled);
        }

        [Fact]
        public void SecurityChipsShowWhatTheMachineReports()
        {
            Machine("Win32_Tpm.json", "[{\"IsActivated_InitialValue\": true, \"IsEnabled_InitialValue\": false}]");
            Open("match.jeton");
            Run("ScanClicked");
            Assert.Equal(new[] { "OK", "À EXAMINER", "OK" }, new[] { Text("secureBootValue"), Text("tpmValue"), Text("testSigningValue") });
            // Without these files both chips read unknown; the missing TPM JSON gives an empty
            // query result.
            File.Delete(Path.Combine(standIns.Machine, StandIns.SecureBoot));
            File.Delete(Path.Combine(standIns.Machine, "Win32_Tpm.json"));
            Machine("bcdedit.txt", "identificateur {current}\ntestsigning Oui\n");
            Run("ScanClicked");
            Assert.Equal(new[] { "INCONNU", "INCONNU", "À EXAMINER" }, new[] { Text("secureBootValue"), Text("tpmValue"), Text("testSigningValue") });
        }

        [Fact]
        public void ExportWritesTheReportAndItsSha256()
        {
            Finalized();
            string path = Path.Combine(standIns.Machine, "rapport.json");
            // BeginInvoke because the click opens a modal dialog and Invoke would not return until
            // it closed.
            form.BeginInvoke((Action)Field<Button>("exportButton").PerformClick);
            Form save = Dialog();
            form.Invoke((Action)delegate
            {
                // The file-name box is the combo prefilled with the suggested name.
                All(save).OfType<ComboBox>().Single(delegate(ComboBox c) { return c.Text.StartsWith("pelrivex-fairplay-"); }).Text = path;
                ((Button)save.AcceptButton).PerformClick();
            });
            Form done = Dialog();
            form.Invoke((Action)done.Close);
            string content = File.ReadAllText(path);
            Report report = Stored(path);
            // Empty here, unlike the first-pass report's "match".
            Assert.Equal("", report.challengeId);
            Assert.Equal(1, report.deviceObservations["newDevices"]);
            // sha256sum layout: digest, two spaces, bare file name.
            Assert.Equal(Sha256(content) + "  rapport.json", File.ReadAllText(path + ".sha256.txt"));
        }

        [Fact]
        public void SendingStoresTheFinalReportAndFinishes()
        {
            Finalized();
            Run("SendReport");
            // The portal's reportId follows the prefix and is also the stored file's name.
            string id = Text("statusDetail").Substring("Référence : ".Length);
            Report report = Stored(Path.Combine(reports, id + ".json"));
            Assert.Equal(true, report.deviceObservations["finalized"]);
            Assert.Equal(1, report.deviceObservations["newDevices"]);
            Assert.True(Heard("200 /api/fairplay/heartbeat match finish"));
        }

        [Fact]
        public void MalformedCodeFailsAndTheNextClickStillStartsAFirstPass()
        {
            Open("");
            // Each code lacks the dot, the identifier or the token.
            foreach (string code in new[] { "jeton", ".jeton", "match." })
            {
                Enter(code, true);
                RunAnswered("ScanClicked");
                Assert.Equal("Contrôle impossible", Text("statusTitle"));
                Assert.Equal("Le code de session doit être au format identifiant.jeton.", Text("statusDetail"));
            }
            // A valid code afterwards still gets the first-pass result, so failed attempts do not
            // count as one.
            Enter("match.jeton", true);
            Run("ScanClicked");
            Assert.Equal("VERT · Application connectée", Text("statusTitle"));
        }

        [Fact]
        public void NoConsentRunsNoPass()
        {
            Open("match.jeton");
            Enter("match.jeton", false);
            RunAnswered("ScanClicked");
            Assert.Equal("Prêt pour le contrôle", Text("statusTitle"));
            Assert.Empty(Directory.GetFiles(reports));
        }

        [Fact]
        public void UnconfiguredPortalStopsThePass()
        {
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal.json");
            Open("match.jeton");
            // Removed after the form opens, so the file is read at click time.
            File.Delete(config);
            RunAnswered("ScanClicked");
            Assert.Equal("L'adresse du portail PELRIVEX Arena n'est pas encore configurée.", Text("statusDetail"));
            // A placeholder address counts as unconfigured too.
            File.WriteAllText(config, "{\"portalBaseUrl\": \"https://A_REMPLACER\"}");
            RunAnswered("ScanClicked");
            Assert.Equal("L'adresse du portail PELRIVEX Arena n'est pas encore configurée.", Text("statusDetail"));
        }

        [Fact]
        public void PortalRefusalsAreShown()
        {
            // match.inconnu is not in codes.txt, so the portal's 403 body is shown after the
            // refusal prefix.
            Open("match.inconnu");
            RunAnswered("ScanClicked");
            Assert.Equal("Le portail a refusé le rapport : Code de session inconnu ou expiré.", Text("statusDetail"));
            Enter("match.jeton", true);
            Run("ScanClicked");
            // finally restarts the portal even if the wait fails, so later tests sharing the
            // fixture still reach one.
            standIns.Stop();
            try { FastMonitor(); Assert.True(Eventually(delegate { return Text("statusTitle") == "ORANGE · Connexion perdue"; })); }
            finally { standIns.Start(); }
            // The monitor reconnects on its own, with no further click.
            Assert.True(Eventually(delegate { return Text("statusTitle") == "VERT · Application connectée"; }));
        }
    }
}
