/*
 * Installs and updates a licensed app for the current user. Run gets a signed lease and a package
 * key either from the licence server or from an activation file, checks the lease against this
 * machine's device hash, then verifies, decrypts and extracts the package into a staging folder
 * that replaces the install folder. Settings, including the saved lease and a fallback device
 * GUID, live in one JSON file that each helper reloads and rewrites whole. TestRoot redirects the
 * program, data, desktop and start-menu folders and the uninstall entry into one folder. The
 * installer also copies itself into the install folder as gx-setup.exe, and RelaunchFromTemp lets
 * a copy running from there hand off to a temp copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace GxSetup {

    internal static class Core {
        /// <summary>
        /// When non-null, ProgramsRoot, DataRoot, Desktop and StartMenu become subfolders of it,
        /// and Register writes a JSON file there instead of the registry.
        /// </summary>
        public static string TestRoot = null;
        public static string ServerOverride = null;
        public static string Server {
            // Request paths such as /activate and /download are appended directly to this base, so
            // an override replaces the whole server address.
            get { return ServerOverride ?? "https://licence-server.example"; }
        }
        public static string ProgramsRoot { get { return TestRoot == null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs") : Path.Combine(TestRoot, "Programs"); } }
        public static string InstallRoot { get { return Path.Combine(ProgramsRoot, Config.InstallDir); } }
        public static string DataRoot { get { return TestRoot == null ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) : Path.Combine(TestRoot, "AppData"); } }
        public static string SettingsFile { get { return Path.Combine(DataRoot, Config.DataDir, "settings.json"); } }
        public static string Desktop { get { return TestRoot == null ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : Path.Combine(TestRoot, "Desktop"); } }
        public static string StartMenu { get { return TestRoot == null ? Environment.GetFolderPath(Environment.SpecialFolder.Programs) : Path.Combine(TestRoot, "StartMenu"); } }

        /// <summary>
        /// The length limit is raised to int.MaxValue so that large settings files or server
        /// replies do not make the serializer throw.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// The fixed-width local date sorts as text in date order, which SaveLease relies on when
        /// it compares dates with CompareOrdinal.
        /// </summary>
        public static string Today() { return DateTime.Now.ToString("yyyy-MM-dd"); }

        /// <summary>
        /// Writes two lowercase digits per byte, so a 32-byte SHA-256 becomes 64 characters, in the
        /// same lowercase form that Files produces for the allowed hashes.
        /// </summary>
        public static string Hex(byte[] b) { var s = new StringBuilder(); foreach (var x in b) s.Append(x.ToString("x2")); return s.ToString(); }
        public static string Sha256Hex(string s) { using (var h = SHA256.Create()) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(s))); }

        public static string NormCode(string c) {
            // Uppercases the input and keeps only ASCII letters and digits. For example, " abcde
            // fghij-klmno pqrst " becomes "ABCDE-FGHIJ-KLMNO-PQRST", while any count other than 20
            // after filtering yields "".
            var s = new string((c ?? "").ToUpperInvariant().Where(ch => (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')).ToArray());
            if (s.Length != 20) return "";
            return s.Substring(0, 5) + "-" + s.Substring(5, 5) + "-" + s.Substring(10, 5) + "-" + s.Substring(15, 5);
        }

        // ---------- settings ----------
        public static Dictionary<string, object> ReadSettings() {
            // A missing, unreadable or malformed file, or a JSON null, gives an empty dictionary,
            // so callers can always add keys and write it back.
            try { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsFile)) ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }
        public static void WriteSettings(Dictionary<string, object> s) {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // UTF8Encoding(false) writes no byte-order mark. The whole file is replaced, so
            // callers must read, change and write back the full dictionary.
            File.WriteAllText(SettingsFile, Json.Serialize(s), new UTF8Encoding(false));
        }
        // this computer's identity
        public static string Device() {
            // Prefers MachineGuid from the 64-bit registry view, so 32-bit and 64-bit processes
            // get the same value. Without it, a random GUID is stored in settings under devGuid
            // once and reused afterwards.
            string guid = "";
            try {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                    guid = (k == null ? null : k.GetValue("MachineGuid") as string) ?? "";
                }
            } catch { guid = ""; }
            if (guid == "") {
                var s = ReadSettings();
                guid = s.ContainsKey("devGuid") ? s["devGuid"] as string : null;
                if (string.IsNullOrEmpty(guid)) { guid = Guid.NewGuid().ToString(); s["devGuid"] = guid; WriteSettings(s); }
            }
            // Trimming and lowercasing keep case or whitespace differences from changing the
            // identity. The result is 64 hex characters, sent to the server as "device".
            return Sha256Hex("gx-lorsadex-device-v1|" + guid.Trim().ToLowerInvariant());
        }

        public static Dictionary<string, object> Lease() {
            var s = ReadSettings();
            if (!s.ContainsKey("lease")) return new Dictionary<string, object>();
            // A lease entry that is not a JSON object also yields an empty dictionary.
            return (s["lease"] as Dictionary<string, object>) ?? new Dictionary<string, object>();
        }
        public static void SaveLease(string code, string lease, bool fromFile) {
            var s = ReadSettings();
            // Merges into the existing lease entry, so keys not set here survive the rewrite.
            var L = s.ContainsKey("lease") ? (s["lease"] as Dictionary<string, object>) ?? new Dictionary<string, object>() : new Dictionary<string, object>();
            string today = Today();
            L["lease"] = lease;
            // An empty code keeps the code saved earlier instead of erasing it.
            if (code != "") L["code"] = code;
            // Only a server activation updates lastOnline; file mode leaves the previous value.
            if (!fromFile) L["lastOnline"] = today;
            string seen = L.ContainsKey("lastSeen") ? L["lastSeen"] as string : null;
            // lastSeen only moves forward. If the clock has been set back, today sorts before the
            // stored date and the later date stays.
            if (string.IsNullOrEmpty(seen) || string.CompareOrdinal(today, seen) > 0) L["lastSeen"] = today;
            // A successful save resets these three flags to false.
            L["clockHold"] = false; L["notValid"] = false; L["deviceLimit"] = false;
            L["fromFile"] = fromFile;
            s["lease"] = L;
            WriteSettings(s);
        }

        // ---------- licence check ----------
        public static Dictionary<string, object> CheckLease(string lease, string device) {
            // A lease is two dot-separated base64 parts: a JSON payload and an Ed25519 signature.
            string[] parts = (lease ?? "").Split('.');
            if (parts.Length != 2) throw new UserError("The licence from the server is damaged.");
            // The signature covers the UTF-8 bytes of the base64 text itself, so the payload is
            // decoded only after it is verified.
            if (!Ed25519.Verify(Ed25519.FromSpki("MCowBQYDK2VwAyEAFzSDJztZW67Wxu65xM9GVu/qsFINVaIP46pMltjgmMM="), Encoding.UTF8.GetBytes(parts[0]), Convert.FromBase64String(parts[1])))
                throw new UserError("The licence is not genuine.");
            byte[] payload = Convert.FromBase64String(parts[0]);
            var p = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
            if (p == null || p["app"] as string != "lorsadex") throw new UserError("This licence is for a different galleRa app.");
            // The payload holds the SHA-256 of the already hashed device id, so the device id is
            // hashed once more for the comparison.
            if (p["device"] as string != Sha256Hex(device)) throw new UserError("This licence is for a different computer.");
            return p;
        }
        /// <summary>
        /// Returns the payload's file hashes in lowercase. A missing key or a string value gives an
        /// empty list, which Unlock treats as no hash restriction.
        /// </summary>
        public static List<string> Files(Dictionary<string, object> p) {
            var files = new List<string>();
            object f;
            if (p.TryGetValue("files", out f) && f is IEnumerable && !(f is string))
                foreach (object x in (IEnumerable)f) files.Add(Convert.ToString(x).ToLowerInvariant());
            return files;
        }

        // ---------- talk to the licence server ----------
        public static Dictionary<string, object> Post(string path, Dictionary<string, object> body, out int status) {
            // Sets TLS 1.2 process-wide before each request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Server + path);
            req.Method = "POST"; req.ContentType = "application/json"; req.UserAgent = "gx-setup"; req.Timeout = 30000;
            HttpWebResponse resp;
            try {
                byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(body));
                using (Stream w = req.GetRequestStream()) w.Write(data, 0, data.Length);
                resp = (HttpWebResponse)req.GetResponse();
            } catch (WebException e) {
                // Non-2xx replies arrive as a WebException that carries the response. Keeping that
                // response lets the caller read the status and the JSON error body. Only a missing
                // response, such as no connection or a timeout, becomes a UserError here.
                resp = e.Response as HttpWebResponse;
                if (resp == null) throw new UserError("Could not reach the licence server. Check the internet and try again.");
            }
            status = (int)resp.StatusCode;
            string text; using (var r = new StreamReader(resp.GetResponseStream())) text = r.ReadToEnd(); resp.Close();
            // A non-JSON body gives an empty dictionary, so callers go by the status code to
            // detect failure.
            try { return Json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }
        public static string ServerError(int status, Dictionary<string, object> j) {
            if (status == 403) return "This licence code is not valid (wrong, ended or suspended).";
            if (status == 409) return "This licence is already used on the allowed number of computers. Ask Garvodex Pelvonor for a change of computer.";
            if (status == 503) return "No version is ready to install yet. Please try again later.";
            // Uses the server's "error" field when present. Otherwise status 500, for example,
            // gives "The licence server said: error 500".
            object e; return "The licence server said: " + (j.TryGetValue("error", out e) ? e : "error " + status);
        }

        // ---------- download ----------
        public static void Download(string token, string file, Action<int> progress) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Server + "/download?t=" + Uri.EscapeDataString(token));
            req.UserAgent = "gx-setup"; req.Timeout = 60000; req.ReadWriteTimeout = 300000;
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) {
                resp = e.Response as HttpWebResponse;
                // The using block closes the error response, if any, before the UserError leaves.
                // A null resource is allowed in using.
                using (resp) throw new UserError(resp == null ? "The download stopped. Check the internet and try again." : "The download was refused (" + (int)resp.StatusCode + "). Try again.");
            }
            long total = resp.ContentLength, got = 0;
            byte[] buf = new byte[64 * 1024];
            int n, last = -1;
            using (resp) using (var rs = resp.GetResponseStream()) using (var fs = File.Create(file)) {
                while ((n = rs.Read(buf, 0, buf.Length)) > 0) {
                    fs.Write(buf, 0, n); got += n;
                    // Progress is reported only when the server sent a length and the percentage
                    // changes. For example, with a total of 1,000,000 and 655,360 bytes read (ten
                    // buffers), the long arithmetic gives 65.
                    if (total > 0) { int pct = (int)(got * 100 / total); if (pct != last) { last = pct; progress(pct); } }
                }
            }
        }

        // ---------- unlock + install ----------
        public static string Unlock(string pkg, string packageKey, List<string> files, string zipOut) {
            // The package layout read here is a 4-byte ASCII magic and a 64-byte signature,
            // followed by the signed part. The signed part holds a 4-byte header length hl, hl
            // bytes of JSON metadata, a 12-byte IV, the ciphertext and a 16-byte GCM tag.
            byte[] d = File.ReadAllBytes(pkg);
            if (d.Length < 100 || Encoding.ASCII.GetString(d, 0, 4) != "GXR1") throw new UserError("This is not a galleRa package.");
            if (files.Count > 0) {
                string fileHash; using (var sha = SHA256.Create()) fileHash = Hex(sha.ComputeHash(d));
                // The hash covers the whole file, including the magic and signature, and must
                // appear in the lease's list, which ties the licence to specific package files.
                if (!files.Contains(fileHash)) throw new UserError("The package does not match this licence (wrong version or damaged).");
            }
            var sig = new byte[64]; Array.Copy(d, 4, sig, 0, 64);
            byte[] signedPart;
            // The signature is checked over the SHA-256 digest of everything after the signature,
            // so Verify receives the 32-byte digest as its message.
            using (var sha = SHA256.Create()) signedPart = sha.ComputeHash(d, 68, d.Length - 68);
            if (!Ed25519.Verify(Ed25519.FromSpki("MCowBQYDK2VwAyEAvkkCLB2vsgW8cttD9mMgYNl/xtWz3AESkS/dT8i94l8="), signedPart, sig)) throw new UserError("The package is not genuine (signature check failed).");
            int hl = BitConverter.ToInt32(d, 68);
            // The 28 bytes are the 12-byte IV plus the 16-byte tag. For example, hl = 200 in a
            // 300-byte file gives 72 + 200 + 28 = 300, which passes with empty ciphertext.
            if (hl <= 0 || 72 + hl + 28 > d.Length) throw new UserError("The package is damaged.");
            var meta = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(d, 72, hl));
            if (meta["app"] as string != "lorsadex") throw new UserError("This package is for a different galleRa app.");
            int dataStart = 72 + hl;
            var iv = new byte[12]; Array.Copy(d, dataStart, iv, 0, 12);
            var tag = new byte[16]; Array.Copy(d, d.Length - 16, tag, 0, 16);
            // The base64 AES key comes from the server reply or the activation file, not from the
            // package. A tag mismatch throws inside Gcm.Decrypt, so no zip is written.
            byte[] plain = Gcm.Decrypt(Convert.FromBase64String(packageKey), iv, d, dataStart + 12, d.Length - dataStart - 12 - 16, tag);
            d = null;
            File.WriteAllBytes(zipOut, plain);
            // The version comes from the metadata, which lies inside the signed part.
            return meta["version"] as string;
        }
        public static void WaitForAppClosed() {
            string name = Path.GetFileNameWithoutExtension(Config.ExeName);
            // Polls up to 120 times, 500 ms apart (about a minute), for processes with the app's
            // exe name, then gives up with a UserError.
            for (int i = 0; i < 120; i++) if (Process.GetProcessesByName(name).Length == 0) return; else Thread.Sleep(500);
            throw new UserError("Please close " + Config.Title + " first, then try again.");
        }
        public static void InstallZip(string zip, string version, string self) {
            // Uses a staged swap: extract into ".new", check it, move the current folder to
            // ".old", then move the stage into place. Leftovers from an interrupted run are
            // removed first.
            string dir = InstallRoot, stage = InstallRoot + ".new", old = InstallRoot + ".old";
            Directory.CreateDirectory(ProgramsRoot);
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            if (Directory.Exists(old)) Directory.Delete(old, true);
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, stage);
            // If the app's exe is missing, the current install is left untouched.
            if (!File.Exists(Path.Combine(stage, Config.ExeName))) throw new UserError("The package does not contain the app.");
            File.Copy(self, Path.Combine(stage, "gx-setup.exe"), true);
            // The app must be closed first because moving a folder whose files are in use fails.
            if (Directory.Exists(dir)) { WaitForAppClosed(); Directory.Move(dir, old); }
            Directory.Move(stage, dir);
            // A failed delete of ".old" is ignored, and the next install removes that folder
            // before extracting.
            try { if (Directory.Exists(old)) Directory.Delete(old, true); } catch { }
            Shortcut(Path.Combine(Desktop, Config.ShortcutName + ".lnk"));
            Shortcut(Path.Combine(StartMenu, Config.ShortcutName + ".lnk"));
            // Shortcuts and the uninstall entry are rewritten on every install, updates included.
            Register(version);
        }
        static void Shortcut(string lnkPath) {
            Directory.CreateDirectory(Path.GetDirectoryName(lnkPath));
            // Drives the WScript.Shell COM object through late binding, so no interop assembly is
            // needed.
            Type t = Type.GetTypeFromProgID("WScript.Shell"); object shell = Activator.CreateInstance(t);
            object lnk = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
            Type lt = lnk.GetType();
            string target = Path.Combine(InstallRoot, Config.ExeName);
            lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { target });
            lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { InstallRoot });
            // ",0" selects the first icon in the app's exe.
            lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { target + ",0" });
            lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { Config.Title });
            lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, lnk, null);
        }

        /// <summary>
        /// The key lives under HKEY_CURRENT_USER, matching the per-user install folder.
        /// </summary>
        static string UninstallReg { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Config.UninstallKey; } }
        static void Register(string version) {
            var entry = new Dictionary<string, object> {
                { "DisplayName", Config.Title }, { "DisplayVersion", version }, { "Publisher", "Garvodex Pelvonor" },
                { "InstallLocation", InstallRoot }, { "DisplayIcon", Path.Combine(InstallRoot, Config.ExeName) + ",0" },
                { "UninstallString", "\"" + Path.Combine(InstallRoot, "gx-setup.exe") + "\" /uninstall" }
            };
            // In test mode the entry goes to uninstall-entry.json and the registry is left alone.
            if (TestRoot != null) { File.WriteAllText(Path.Combine(TestRoot, "uninstall-entry.json"), Json.Serialize(entry)); return; }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallReg)) {
                // String values are stored as REG_SZ. NoModify and NoRepair are DWORD 1, which
                // hides those options for this entry in Windows.
                foreach (var kv in entry) k.SetValue(kv.Key, kv.Value);
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }
        public static void Uninstall() {
            // Removes the install folder, both shortcuts and the uninstall entry. The settings
            // file with the lease and devGuid stays. DeleteSubKeyTree with false does not throw
            // when the key is absent.
            WaitForAppClosed();
            if (Directory.Exists(InstallRoot)) Directory.Delete(InstallRoot, true);
            foreach (string f in new[] { Path.Combine(Desktop, Config.ShortcutName + ".lnk"), Path.Combine(StartMenu, Config.ShortcutName + ".lnk") })
                if (File.Exists(f)) File.Delete(f);
            if (TestRoot != null) { string f = Path.Combine(TestRoot, "uninstall-entry.json"); if (File.Exists(f)) File.Delete(f); }
            else Registry.CurrentUser.DeleteSubKeyTree(UninstallReg, false);
        }
        public static string SelfPath { get { return System.Reflection.Assembly.GetEntryAssembly().Location; } }
        public static bool RelaunchFromTemp(string[] args) {
            string self = SelfPath;
            // The trailing separator stops a sibling such as "gx-results-lorsadex.new" from
            // matching. A true return means a temp copy has taken over, so this copy should exit
            // and let the install folder be replaced or deleted.
            if (!self.StartsWith(InstallRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
            // A random 8-character suffix keeps repeated relaunches from clashing with a copy that
            // is still running.
            string tmp = Path.Combine(Path.GetTempPath(), "gx-setup-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
            File.Copy(self, tmp, true);
            // Wraps each argument in quotes so that paths with spaces reach the temp copy as
            // single arguments.
            Process.Start(new ProcessStartInfo(tmp, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false });
            return true;
        }

        // ---------- the whole job ----------
        // activationFile == null  -> online: activate the licence code, then download
        // activationFile != null  -> file mode: unlock the given file + the package next to it
        // returns the installed version
        public static string Run(string code, string activationFile, string pkgFile, Action<string, int> step) {
            // The device id is computed once so that the request, the lease check and both modes
            // share it. The random work folder is removed in the finally block whatever the
            // outcome.
            string device = Device();
            string work = Path.Combine(Path.GetTempPath(), "gx-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(work);
            try {
                string lease, packageKey;
                if (activationFile == null) {
                    step("Checking the licence…", -1);
                    int status; var j = Post("/activate", new Dictionary<string, object> { { "code", code }, { "device", device } }, out status);
                    // Any non-200 reply stops the run before anything is downloaded.
                    if (status != 200) throw new UserError(ServerError(status, j));
                    lease = j["lease"] as string; packageKey = j["package_key"] as string; string token = j["download_token"] as string;
                    // The lease is verified before the download, so a damaged or foreign lease
                    // costs no download.
                    var p = CheckLease(lease, device);
                    step("Downloading…", 0);
                    string pkgPath = Path.Combine(work, "app.pkg");
                    // Download steps pass 0–100; the other steps pass -1 for no percentage.
                    Download(token, pkgPath, pct => step("Downloading… " + pct + "%", pct));
                    step("Checking and unlocking…", -1);
                    string z = Path.Combine(work, "app.zip");
                    string version = Unlock(pkgPath, packageKey, Files(p), z);
                    // The encrypted package is deleted once it is unlocked, and only the zip stays
                    // until the finally block clears the work folder.
                    File.Delete(pkgPath);
                    step("Installing…", -1);
                    InstallZip(z, version, SelfPath);
                    // The lease is saved only after a successful install, so a failed run leaves
                    // the previous lease record as it was.
                    SaveLease(code, lease, false);
                    return version;
                } else {
                    step("Checking the activation file…", -1);
                    // Strips a leading U+FEFF that remains after reading, so parsing starts at the
                    // JSON.
                    var doc = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(activationFile).TrimStart('\uFEFF'));
                    lease = doc != null && doc.ContainsKey("lease") ? doc["lease"] as string : null;
                    packageKey = doc != null && doc.ContainsKey("package_key") ? doc["package_key"] as string : null;
                    if (lease == null || packageKey == null) throw new UserError("This is not an activation file.");
                    var p = CheckLease(lease, device);
                    string pkgPath = pkgFile;
                    // With no package path given, looks next to the activation file for the name
                    // built from PkgName and the signed lease's "latest" version.
                    if (pkgPath == null) { string guess = Path.Combine(Path.GetDirectoryName(activationFile), Config.PkgName + "-" + (p["latest"] as string) + ".pkg"); if (File.Exists(guess)) pkgPath = guess; }
                    if (pkgPath == null || !File.Exists(pkgPath)) throw new UserError("Put the package file (" + Config.PkgName + "-….pkg) next to the activation file on the pen drive.");
                    step("Checking and unlocking…", -1);
                    string z = Path.Combine(work, "app.zip");
                    string version = Unlock(pkgPath, packageKey, Files(p), z);
                    step("Installing…", -1);
                    InstallZip(z, version, SelfPath);
                    // Passing true leaves lastOnline unchanged and records the lease as
                    // file-based.
                    SaveLease(code, lease, true);
                    return version;
                }
            } finally { try { Directory.Delete(work, true); } catch { } }
        }

        /// <summary>
        /// Repeats the online path with the saved code, fetching a fresh lease and the current
        /// package.
        /// </summary>
        public static string Update(Action<string, int> step) {
            var L = Lease();
            string code = L.ContainsKey("code") ? L["code"] as string : null;
            if (string.IsNullOrEmpty(code)) throw new UserError("No licence code is saved on this computer. Activate in the app first (Subscription).");
            return Run(code, null, null, step);
        }
    }

    /// <summary>
    /// An error whose message is meant for the user, shown as it is.
    /// </summary>
    internal class UserError : Exception {
        public UserError(string message) : base(message) { }
    }

    // .NET Framework 4.8 has neither Ed25519 nor AES-GCM, so both are handed on to BouncyCastle.
    internal static class Ed25519 {
        /// <summary>
        /// Parses a base64 DER SubjectPublicKeyInfo into a BouncyCastle public key.
        /// </summary>
        public static Org.BouncyCastle.Crypto.AsymmetricKeyParameter FromSpki(string spki) {
            return Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(Convert.FromBase64String(spki));
        }
        public static bool Verify(Org.BouncyCastle.Crypto.AsymmetricKeyParameter publicKey, byte[] message, byte[] signature) {
            var v = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
            // Init(false, …) puts the signer in verify mode. VerifySignature returns false on a
            // mismatch instead of throwing.
            v.Init(false, publicKey); v.BlockUpdate(message, 0, message.Length);
            return v.VerifySignature(signature);
        }
    }
    internal static class Gcm {
        // Throws when the tag does not match.
        public static byte[] Decrypt(byte[] key, byte[] iv, byte[] data, int offset, int length, byte[] tag) {
            // Uses a 128-bit tag. In decrypt mode BouncyCastle expects the tag right after the
            // ciphertext, so the tag is fed in after the data. The output buffer is sized to the
            // ciphertext alone because the tag produces no plaintext.
            var c = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
            c.Init(false, new Org.BouncyCastle.Crypto.Parameters.AeadParameters(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key), 128, iv));
            var plain = new byte[length];
            int n = c.ProcessBytes(data, offset, length, plain, 0);
            // ProcessBytes may hold back bytes until it sees the tag, so the output offset
            // advances by each call's count, and DoFinal writes the rest.
            n += c.ProcessBytes(tag, 0, tag.Length, plain, n);
            c.DoFinal(plain, n);
            return plain;
        }
    }
}
