/*
 * Installs, updates or shows a progress window for the program, depending on the mode string given
 * to the constructor. In "install" mode the window has four tabs: install with a licence code or
 * activation file, a slideshow of embedded screenshots, a licence request form, and an about page.
 * Other modes get only a title, a progress bar and a status label, and "update" starts on its own.
 * Network and install work runs on background threads, and all their UI changes go back through
 * BeginInvoke. A sent request is saved to a per-user file, and while that file exists a 15-second
 * timer asks the server about it; on approval the code is typed into the install box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GxSetup
{
    internal class Window : Form
    {
        /// <summary>
        /// "install" builds the tabbed window and "update" starts updating when shown. Any other
        /// value gets the simple window, and nothing in it starts work, since that window has no
        /// Install button.
        /// </summary>
        private readonly string mode;
        private TabControl tabs;
        private TabPage tabInstall;
        private TextBox rqSchool, rqCode, rqAff, rqPrincipal, rqPerson, rqEmail, rqStudents,
            rqAddress, rqNote;
        private Button rqSend, rqCheck;
        private Label rqMsg;
        /// <summary>
        /// Random ticket made for each sent request. It is saved next to the request id, and
        /// CheckStatus sends both back so the server can match them.
        /// </summary>
        private string ticket;
        /// <summary>
        /// Non-null only while polling. StartPoll checks it so there is never a second timer, and
        /// StopPoll disposes it and sets it back to null.
        /// </summary>
        private System.Windows.Forms.Timer pollT;
        /// <summary>
        /// Set on the UI thread before a status thread starts and cleared on the UI thread when it
        /// ends, so only one status check runs at a time.
        /// </summary>
        private bool checking;

        public Window(string mode)
        {
            this.mode = mode;
            Text = (mode == "update" ? "Updating " : "Install ") + Config.Title;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10);

            // Non-install modes return here, so the tabs, slideshow and request controls stay
            // null. Only handlers that exist in install mode use them.
            if (mode != "install") { BuildSimple(); return; }

            ClientSize = new Size(740, 590);
            BackColor = Color.White;

            // header bar
            Panel head = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Navy };
            head.Controls.Add(new Label { Text = Config.Title, ForeColor = Color.White,
                Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Location = new Point(20, 8),
                BackColor = Color.Transparent });
            head.Controls.Add(new Label
            {
                Text = "by Garvodex Pelvonor   |   installer and licence request",
                ForeColor = Gold, AutoSize = true, Location = new Point(22, 44), BackColor = Color.Transparent
            });

            // tabs
            tabs = new TabControl { Location = new Point(0, 74), Size = new Size(740, 516), Font = new Font("Segoe UI", 10) };
            tabInstall = new TabPage("1. Install");
            TabPage tabLook = new TabPage("2. Take a look"); TabPage tabReq = new TabPage("3. Request a licence");
            TabPage tabAbout = new TabPage("About");
            tabs.TabPages.Add(tabInstall); tabs.TabPages.Add(tabLook); tabs.TabPages.Add(tabReq); tabs.TabPages.Add(tabAbout);
            Controls.Add(tabs); Controls.Add(head);

            // --- Install tab
            TabPage p = tabInstall; int yy = 16;
            p.Controls.Add(new Label { Text = "Install " + Config.Title + " on this computer",
                Font = new Font("Segoe UI", 12, FontStyle.Bold), AutoSize = true, Location = new Point(20, yy) });
            yy += 34;
            p.Controls.Add(new Label { Text = "1.  Type the licence code your school received.\r\n" +
                "2.  Press Install. The program downloads (about 120 to 150 MB) and installs by itself.\r\n" +
                "3.  An icon appears on the Desktop. Your school data is never touched by the installer.",
                AutoSize = true, Location = new Point(20, yy) });
            yy += 82;
            p.Controls.Add(new Label { Text = "Licence code:", AutoSize = true, Location = new Point(20, yy) });
            // codeBox, go, offline, bar and status are fields created by their initializers, so
            // here they are only placed. BuildSimple reuses bar and status.
            codeBox.Location = new Point(20, yy + 26); codeBox.Width = 430; codeBox.CharacterCasing = CharacterCasing.Upper;
            codeBox.MaxLength = 30; codeBox.Font = new Font("Consolas", 12); p.Controls.Add(codeBox);
            go.Text = "Install"; go.Location = new Point(470, yy + 24); go.Size = new Size(130, 34);
            // Passing null means no activation file, so Start uses the typed code.
            go.Click += delegate { Start(null); };
            // Makes Enter in the code box press Install.
            p.Controls.Add(go); AcceptButton = go;
            yy += 74;
            LinkLabel ln = new LinkLabel { Text = "No licence code yet? Ask for one here", AutoSize = true, Location = new Point(20, yy) };
            ln.LinkClicked += delegate { tabs.SelectedTab = tabReq; };
            p.Controls.Add(ln);
            offline.Text = "No internet? Use an activation file from a pen drive";
            offline.AutoSize = true; offline.Location = new Point(20, yy + 26);
            offline.LinkClicked += delegate { PickFile(); };
            p.Controls.Add(offline); yy += 66;
            bar.Location = new Point(20, yy); bar.Width = 680; bar.Height = 20; p.Controls.Add(bar);
            status.Location = new Point(20, yy + 28); status.Size = new Size(680, 60); p.Controls.Add(status);

            // --- Take a look tab (slideshow)
            LoadShots();
            pic = new PictureBox { Location = new Point(20, 14), Size = new Size(696, 390), SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(244, 246, 251) };
            cap = new Label { Location = new Point(20, 412), Size = new Size(520, 26), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
            count = new Label { Location = new Point(548, 412), Size = new Size(70, 26), TextAlign = ContentAlignment.MiddleRight };
            Button prev = new Button { Text = "<", Location = new Point(626, 408), Size = new Size(42, 30) };
            Button next = new Button { Text = ">", Location = new Point(674, 408), Size = new Size(42, 30) };
            prev.Click += delegate { ShowShot(cur - 1); }; next.Click += delegate { ShowShot(cur + 1); };
            tabLook.Controls.Add(pic); tabLook.Controls.Add(cap); tabLook.Controls.Add(count);
            tabLook.Controls.Add(prev); tabLook.Controls.Add(next);
            tabLook.Controls.Add(new Label
            {
                Text = "Pictures of the program with a made-up demo school. The full user guide is on our website.",
                AutoSize = true, Location = new Point(20, 446), ForeColor = Color.FromArgb(91, 100, 120)
            });
            // With no embedded screenshots the tab is removed and the slide timer is never
            // created.
            if (shots.Count == 0) tabs.TabPages.Remove(tabLook);
            else
            {
                ShowShot(0);
                slide = new System.Windows.Forms.Timer { Interval = 4000 };
                // Advances only while the tab is visible. ShowShot wraps past the last picture
                // back to the first.
                slide.Tick += delegate { if (tabs.SelectedTab == tabLook) ShowShot(cur + 1); };
                slide.Start();
            }

            // --- Request tab
            TabPage r = tabReq; yy = 10;
            r.Controls.Add(new Label { Text = "Ask for a licence", Font = new Font("Segoe UI", 12, FontStyle.Bold), AutoSize = true, Location = new Point(20, yy) });
            r.Controls.Add(new Label { Text = "We check your details and send the licence code to your email. Then type it on the first tab. Fields marked * are needed.",
                AutoSize = false, Size = new Size(690, 38), Location = new Point(20, yy + 28), Font = new Font("Segoe UI", 9.5f) });
            yy += 72;
            // Puts a label at (x, y) and a text box 21 pixels below it, then returns the box. The
            // max argument limits how many characters can be typed.
            Func<string, int, int, int, int, TextBox> add = delegate(string label, int x, int y, int w, int max)
            {
                r.Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(x, y), Font = new Font("Segoe UI", 9.5f) });
                TextBox tb = new TextBox { Location = new Point(x, y + 21), Width = w, MaxLength = max };
                r.Controls.Add(tb); return tb;
            };
            rqSchool = add("School name *", 20, yy, 335, 100);
            // Each row holds two fields, and yy moves down 54 pixels per row.
            rqCode = add("School code (UDISE / school code)", 375, yy, 335, 15); yy += 54;
            rqAff = add("CBSE affiliation number", 20, yy, 335, 15);
            rqPrincipal = add("Principal's name *", 375, yy, 335, 40); yy += 54;
            rqPerson = add("Contact person *", 20, yy, 335, 40);
            rqStudents = add("Students (about)", 375, yy, 160, 6); yy += 54;
            rqEmail = add("Email *", 20, yy, 335, 50);
            rqAddress = add("Address: town, district, state *", 375, yy, 335, 250); yy += 54;
            rqNote = add("Note (optional)", 20, yy, 690, 400); yy += 54;
            rqSend = new Button { Text = "Send request", Location = new Point(20, yy), Size = new Size(160, 34) };
            rqSend.Click += delegate { SendRequest(); };
            r.Controls.Add(rqSend);
            // Enabled only if a request file saved by an earlier run is present.
            rqCheck = new Button { Text = "Check status", Location = new Point(196, yy), Size = new Size(160, 34), Enabled = File.Exists(ReqFile()) };
            rqCheck.Click += delegate { CheckStatus(false); };
            r.Controls.Add(rqCheck);
            rqMsg = new Label { Location = new Point(20, yy + 42), Size = new Size(690, 50), Font = new Font("Segoe UI", 9.5f) };
            r.Controls.Add(rqMsg);
            // Resumes polling for a request sent in an earlier session, so a later approval still
            // fills in the code.
            if (File.Exists(ReqFile()))
            {
                rqMsg.Text = "You already sent a request. When we approve it, your licence code is filled in by itself while this program is open. You can also press Check status.";
                StartPoll();
            }

            // --- About tab
            TabPage about = tabAbout;
            about.Controls.Add(new Label { Text = Config.Title,
                Font = new Font("Segoe UI", 12, FontStyle.Bold), AutoSize = true, Location = new Point(20, 16) });
            about.Controls.Add(new Label
            {
                Text = Config.About,
                AutoSize = false, Size = new Size(690, 344), Location = new Point(20, 52), Font = new Font("Segoe UI", 9.5f)
            });
            LinkLabel web = new LinkLabel { Text = "vendor.example   |   support@vendor.example", AutoSize = true, Location = new Point(20, 402) };
            // Any failure to open the browser is ignored.
            web.LinkClicked += delegate { try { Process.Start("https://vendor.example"); } catch { } };
            about.Controls.Add(web);
            about.Controls.Add(new Label { Text = "Windows may show \"Windows protected your PC\" when you start this installer: press More info, then Run anyway (the installer is not signed yet).",
                AutoSize = false, Size = new Size(690, 44), Location = new Point(20, 428), ForeColor = Color.FromArgb(91, 100, 120) });
        }

        /// <summary>
        /// Header bar colours.
        /// </summary>
        private static readonly Color Navy = Color.FromArgb(14, 31, 77), Gold = Color.FromArgb(246, 195, 67);

        private void BuildSimple()
        {
            // Window for non-install modes: title, progress bar and status only.
            ClientSize = new Size(460, 130);
            Controls.Add(new Label { Text = mode == "update" ? "Updating " + Config.Title : Config.Title, Font = new Font("Segoe UI", 13, FontStyle.Bold), AutoSize = true, Location = new Point(18, 14) });
            bar.Location = new Point(18, 56); bar.Width = 422; bar.Height = 18; Controls.Add(bar);
            status.Location = new Point(18, 82); status.Size = new Size(422, 44); Controls.Add(status);
            // Starting on Shown means the window handle exists before Say and Start call
            // BeginInvoke from the worker thread.
            if (mode == "update") Shown += delegate { Start(null); };
        }

        // ---------------- take-a-look slideshow ----------------
        private readonly List<Image> shots = new List<Image>();
        private PictureBox pic; private Label cap, count; private string[] caps; private int cur;
        private System.Windows.Forms.Timer slide;
        private void LoadShots()
        {
            // Captions are matched to screenshots by index. A screenshot with no caption at its
            // index shows an empty caption.
            caps = Config.Captions.Split('|');
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Looks for resources shot01.jpg to shot12.jpg and stops at the first one missing, so
            // a gap hides all later pictures.
            for (int i = 1; i <= 12; i++)
                using (Stream s = asm.GetManifestResourceStream("shot" + i.ToString("00") + ".jpg"))
                {
                    if (s == null) break;
                    // The image is read from a copy in memory because the resource stream is
                    // disposed at the end of the using block, and an image loaded with
                    // Image.FromStream needs its stream to stay open.
                    MemoryStream ms = new MemoryStream(); s.CopyTo(ms); ms.Position = 0;
                    shots.Add(Image.FromStream(ms));
                }
        }
        private void ShowShot(int i)
        {
            if (shots.Count == 0) return;
            // C# % keeps the sign of the left operand, so the count is added back before the
            // second %. This makes the index wrap both ways: with 8 shots, ShowShot(-1) gives ((-1 %
            // 8) + 8) % 8 = 7, and ShowShot(8) gives 0.
            cur = ((i % shots.Count) + shots.Count) % shots.Count;
            pic.Image = shots[cur]; cap.Text = cur < caps.Length ? caps[cur] : "";
            count.Text = (cur + 1) + " / " + shots.Count;
        }

        // ---------------- request a licence ----------------
        private void SendRequest()
        {
            // Cleans a field: null becomes "", "|" becomes "/", and line breaks become spaces,
            // because the request joins fields with " | " and the saved file is split on "|".
            // Example: " A|B\r\nC " gives "A/B  C".
            Func<TextBox, string> g = delegate(TextBox tb) { return (tb.Text ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " ").Trim(); };
            string school = g(rqSchool), principal = g(rqPrincipal), person = g(rqPerson), email = g(rqEmail), address = g(rqAddress);
            string err = null;
            // School, principal, contact person, email and address are required. School code,
            // affiliation, students and note may be empty.
            if (school == "" || principal == "" || person == "" || email == "" || address == "") err = "Please fill every field marked *.";
            else if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$")) err = "The email address does not look right.";
            if (err != null) { rqMsg.ForeColor = Color.Firebrick; rqMsg.Text = err; return; }
            string contact = person + ", " + email;
            string note = "Principal: " + principal + " | Code: " + g(rqCode) + " | CBSE aff: " + g(rqAff) + " | Students: " + g(rqStudents) + " | Address: " + address + " | Note: " + g(rqNote);
            // Note and contact are cut to 1200 and 200 characters before sending.
            if (note.Length > 1200) note = note.Substring(0, 1200);
            if (contact.Length > 200) contact = contact.Substring(0, 200);
            // Disabled while the request runs, and enabled again only if it fails, so a request
            // that succeeded is not sent twice.
            rqSend.Enabled = false; rqMsg.ForeColor = Color.Black; rqMsg.Text = "Sending...";
            new Thread(delegate()
            {
                string msg; bool ok = false;
                try
                {
                    int st;
                    Dictionary<string, object> rep = Core.Post("/request", new Dictionary<string, object>
                    {
                        { "kind", "new_licence" }, { "ticket", ticket = Guid.NewGuid().ToString("N") },
                        { "school", school }, { "contact", contact },
                        { "note", note }
                    }, out st);
                    if (st == 200)
                    {
                        // The saved file holds "id|ticket", which is what CheckStatus splits. A
                        // reply without an id or a failed write ends in the catch below as a
                        // failure.
                        File.WriteAllText(ReqFile(), rep["request_id"] + "|" + ticket);
                        ok = true;
                        // Runs on the UI thread because the Windows Forms timer must be created
                        // there. It follows the file write, because StartPoll does nothing when
                        // the file is missing.
                        this.BeginInvoke((Action)delegate { rqCheck.Enabled = true; StartPoll(); });
                        msg = "Request sent (number " + rep["request_id"] + "). Keep this program open: when we approve it, your licence code is filled in by itself, and you only press Install. You can also press Check status. (You can close this program and come back later.)";
                    }
                    else msg = "The request was not accepted: " + (rep.TryGetValue("error", out object reason) ? reason : "error " + st);
                }
                catch (Exception ex) { msg = ex is UserError ? ex.Message : "Something went wrong: " + ex.Message; }
                // Back on the UI thread: green text on success, red on failure, and the Send
                // button stays off after a success.
                this.BeginInvoke((Action)delegate { rqMsg.ForeColor = ok ? Color.FromArgb(21, 128, 61) : Color.Firebrick; rqMsg.Text = msg; rqSend.Enabled = !ok; });
            }) { IsBackground = true }.Start();
        }

        // ---------------- auto-checking a request ----------------
        private static string ReqFile()
        {
            // Lives in the user's local application data folder, with ShortcutName (spaces
            // removed) in the name, so it survives closing the program and restarting it.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarvodexX-installer-request-" + Config.ShortcutName.Replace(" ", "") + ".txt");
        }
        private void StartPoll()
        {
            // No second timer, and no polling without a saved request.
            if (pollT != null || !File.Exists(ReqFile())) return;
            pollT = new System.Windows.Forms.Timer { Interval = 15000 };
            // Automatic checks pass true, so pending answers and errors stay silent.
            pollT.Tick += delegate { CheckStatus(true); };
            pollT.Start();
        }
        private void StopPoll() { if (pollT != null) { pollT.Stop(); pollT.Dispose(); pollT = null; } }

        /// <summary>Asks the licence server about this computer's saved request. When it is approved,
        /// the code is filled in and the Install tab is shown so the user does not have to do anything.</summary>
        private void CheckStatus(bool auto = false)
        {
            string[] p;
            // A missing or unreadable file ends the check silently, and so does one with fewer
            // than two "|"-separated parts.
            try { p = File.ReadAllText(ReqFile()).Trim().Split('|'); } catch { return; }
            if (p.Length < 2) return;
            // Checked after the file is read, and skips the check if one is already running.
            if (checking) return;
            checking = true;
            // A manual check shows progress and disables its button; an automatic one changes
            // nothing on screen.
            if (!auto) { rqCheck.Enabled = false; rqMsg.ForeColor = Color.Black; rqMsg.Text = "Checking..."; }
            new Thread(delegate()
            {
                string msg; Color col = Color.Black; string code = null; bool done = false;
                try
                {
                    int st;
                    Dictionary<string, object> rep = Core.Post("/request/status",
                        new Dictionary<string, object> { { "id", p[0] }, { "ticket", p[1] } }, out st);
                    // If the reply has no status, the value is "" and the request is treated as
                    // not found, unless the server answered with a 5xx or 429 error.
                    string answer = rep.TryGetValue("status", out object value) ? Convert.ToString(value) : "";
                    if (st == 200 && answer == "approved")
                    {
                        // Approved without a code means it was handed out earlier. The check still
                        // counts as finished.
                        code = rep.TryGetValue("code", out object c) ? Convert.ToString(c) : null;
                        if (code != null)
                        {
                            msg = "Approved! Your licence code is " + code + ". It has been typed on the first tab: press Install there. Please write the code down.";
                            col = Color.FromArgb(21, 128, 61); done = true;
                            // Deleting the file stops polling after a restart and disables Check
                            // status (see the final UI step).
                            try { File.Delete(ReqFile()); } catch { }
                        }
                        else { msg = "Approved, and the code was already collected earlier. Type the code you received on the first tab."; col = Color.FromArgb(21, 128, 61); done = true; }
                    }
                    else if (st == 200 && answer == "pending") msg = auto ? null : "Not approved yet. Please check again later.";
                    else if (st == 200 && answer == "rejected") { msg = "This request was not approved. Please contact support@vendor.example."; col = Color.Firebrick; done = true; }
                    // A server error or a busy reply is not final: polling goes on.
                    else if (st >= 500 || st == 429) { msg = auto ? null : "The licence server could not answer just now (error " + st + "). Please check again later."; col = Color.Firebrick; }
                    else { msg = "This request was not found. Please send a new request."; col = Color.Firebrick; done = true; }
                }
                catch (Exception ex) { msg = auto ? null : (ex is UserError ? ex.Message : "Something went wrong: " + ex.Message); col = Color.Firebrick; }
                this.BeginInvoke((Action)delegate
                {
                    // Cleared before the early return, so a silent result still lets the next
                    // timer tick run a check.
                    checking = false;
                    if (done) StopPoll();
                    if (msg == null) return;
                    rqMsg.ForeColor = col; rqMsg.Text = msg; rqCheck.Enabled = File.Exists(ReqFile());
                    if (code != null)
                    {
                        // Types the approved code into the Install tab's box and switches to that
                        // tab; the user then presses Install.
                        codeBox.Text = code; tabs.SelectedTab = tabInstall;
                        MessageBox.Show(msg, "Licence approved");
                    }
                });
            }) { IsBackground = true }.Start();
        }

        // ---------------- install / update ----------------
        private readonly TextBox codeBox = new TextBox();
        private readonly Button go = new Button();
        private readonly LinkLabel offline = new LinkLabel();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Label status = new Label();

        /// <summary>
        /// Can be called from any thread. A negative pct shows a marquee; otherwise the value is
        /// clamped to 0..100, so 130 shows as 100 and -0 as 0.
        /// </summary>
        private void Say(string t, int pct)
        {
            BeginInvoke((Action)delegate
            {
                status.Text = t;
                if (pct < 0) bar.Style = ProgressBarStyle.Marquee;
                else { bar.Style = ProgressBarStyle.Continuous; bar.Value = Math.Max(0, Math.Min(100, pct)); }
            });
        }

        private void PickFile()
        {
            // The chosen file is passed to Start in place of the typed code.
            using (OpenFileDialog f = new OpenFileDialog { Title = "Open the activation file (from the pen drive)", Filter = "Activation file (*.json)|*.json|All files|*.*" })
                if (f.ShowDialog(this) == DialogResult.OK) Start(f.FileName);
        }

        /// <summary>
        /// Set after a successful install; the next press of the button opens the app instead of
        /// installing again.
        /// </summary>
        private bool installed;

        private void Start(string activationFile)
        {
            // After an install, the button reads "Open app": pressing it starts the installed
            // program and closes this window.
            if (installed) { Process.Start(Path.Combine(Core.InstallRoot, Config.ExeName)); Close(); return; }
            // Update mode ignores the code. In install mode an empty code is refused unless an
            // activation file was chosen.
            string code = Core.NormCode(codeBox.Text);
            if (mode == "install" && activationFile == null && code == "") { status.Text = "Type the licence code like XXXXX-XXXXX-XXXXX-XXXXX."; return; }
            // Inputs stay disabled while the work runs and are enabled again only on failure or
            // after a finished install.
            go.Enabled = false; offline.Enabled = false; codeBox.Enabled = false;
            new Thread(delegate()
            {
                try
                {
                    // Both calls report progress through Say and return the installed version
                    // string, shown in the message below.
                    string ver = mode == "update" ? Core.Update(Say) : Core.Run(code, activationFile, null, Say);
                    BeginInvoke((Action)delegate
                    {
                        bar.Style = ProgressBarStyle.Continuous; bar.Value = 100; installed = true;
                        if (mode == "update")
                        {
                            status.Text = "Updated to version " + ver + ". Opening the app…";
                            Process.Start(Path.Combine(Core.InstallRoot, Config.ExeName));
                            // The app is started first, and this window closes 1.5 seconds later.
                            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 1500 };
                            t.Tick += delegate { Close(); }; t.Start();
                        }
                        else
                        {
                            status.Text = "Installed (version " + ver + "). There is a \"" + Config.ShortcutName + "\" icon on the Desktop.";
                            // Button becomes "Open app"; the code box and offline link stay
                            // disabled.
                            go.Text = "Open app"; go.Enabled = true;
                        }
                    });
                }
                catch (Exception ex)
                {
                    string msg = ex is UserError ? ex.Message : "Something went wrong: " + ex.Message;
                    BeginInvoke((Action)delegate
                    {
                        bar.Style = ProgressBarStyle.Continuous; bar.Value = 0; status.Text = msg;
                        go.Enabled = true; offline.Enabled = true; codeBox.Enabled = true;
                        // A failed update still shows the message, starts the existing app and
                        // closes this window.
                        if (mode == "update")
                        {
                            MessageBox.Show(this, msg + "\n\nThe app stays as it was.", Config.Title);
                            try { Process.Start(Path.Combine(Core.InstallRoot, Config.ExeName)); } catch { }
                            Close();
                        }
                    });
                }
            }) { IsBackground = true }.Start();
        }
    }
}
