/*
 * Installs, updates or removes the application, depending on command-line switches. Main reads the
 * switches with two small helpers and may point the server at a local address. With /test it runs
 * the chosen action without any UI and writes a log file. Otherwise it asks before uninstalling,
 * or opens a Window in install or update mode. Exit codes are 0 for success or cancel, 1 for
 * failure and 2 for bad arguments.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using System.Windows.Forms;

namespace GxSetup
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            List<string> argList = args.ToList();
            // Matches the switch case-insensitively and returns the token after its first match.
            // It returns null when the switch is absent or is the last argument: with args "/code"
            // "ab", "/code" gives "ab", but a trailing "/package" gives null.
            Func<string, string> val = delegate(string n) { int i = argList.FindIndex(delegate(string x) { return x.Equals(n, StringComparison.OrdinalIgnoreCase); }); return i < 0 || i + 1 >= argList.Count ? null : argList[i + 1]; };
            // Checks presence only, so a bare "/test" passes here and is rejected later when its
            // value is null.
            Func<string, bool> has = delegate(string n) { return argList.Any(delegate(string x) { return x.Equals(n, StringComparison.OrdinalIgnoreCase); }); };
            string srv = val("/server");
            if (srv != null)
            {
                // Only loopback http addresses may replace the server; any other value exits with
                // code 2 before any action runs.
                if (!srv.StartsWith("http://127.0.0.1:") && !srv.StartsWith("http://localhost:")) return 2;
                Core.ServerOverride = srv.TrimEnd('/');
            }
            if (has("/test"))
            {
                Core.TestRoot = val("/test");
                // A missing or empty folder value ends the run with code 2 before any directory is
                // created.
                if (string.IsNullOrEmpty(Core.TestRoot)) return 2;
                Directory.CreateDirectory(Core.TestRoot);
                StringBuilder log = new StringBuilder();
                // Logs only progress values at or below zero or exactly 100, so the log keeps
                // milestones and drops intermediate steps.
                Action<string, int> rep = delegate(string t, int p) { if (p <= 0 || p == 100) log.AppendLine(t); };
                try
                {
                    // Uninstall wins over update, and install is the fallback; a missing /code
                    // becomes an empty string before normalising.
                    if (has("/uninstall")) Core.Uninstall();
                    else if (has("/update")) log.AppendLine("version " + Core.Update(rep));
                    else log.AppendLine("version " + Core.Run(Core.NormCode(val("/code") ?? ""), val("/activation"), val("/package"), rep));
                    log.AppendLine("OK");
                    // result.txt is written on success and on failure alike and replaces any
                    // earlier file.
                    File.WriteAllText(Path.Combine(Core.TestRoot, "result.txt"), log.ToString());
                    return 0;
                }
                catch (Exception ex)
                {
                    log.AppendLine("ERROR " + ex.Message);
                    File.WriteAllText(Path.Combine(Core.TestRoot, "result.txt"), log.ToString());
                    return 1;
                }
            }
            Application.EnableVisualStyles();
            if (has("/uninstall"))
            {
                // When the relaunch succeeds, this copy exits at once with code 0 and the
                // relaunched copy does the work.
                if (Core.RelaunchFromTemp(new[] { "/uninstall" })) return 0;
                // Choosing anything but Yes exits with code 0, the same as a completed removal.
                if (MessageBox.Show("Remove " + Config.Title + " from this computer?\n\nSchool data, backups and the licence stay safe on this computer.", Config.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
                try { Core.Uninstall(); MessageBox.Show(Config.Title + " was removed. School data was not touched.", Config.Title); return 0; }
                catch (Exception ex) { MessageBox.Show(ex.Message, Config.Title); return 1; }
            }
            if (has("/update"))
            {
                // As with uninstall, the update runs from the relaunched copy when relaunching
                // succeeds.
                if (Core.RelaunchFromTemp(new[] { "/update" })) return 0;
                Application.Run(new Window("update"));
            }
            else
                Application.Run(new Window("install"));
            return 0;
        }
    }

    /// <summary>
    /// Compile-time constants for product names, folders, shortcut, server address and two encoded
    /// public keys, read by the rest of the setup.
    /// </summary>
    internal static class Config
    {
        public const string AppCode = "lorsadex";
        public const string Title = "galleRa results LORSADEX by Garvodex Pelvonor";
        public const string Server = "https://licence-server.example";
        public const string Salt = "gx-lorsadex-device-v1";
        public const string ExeName = "galleRa results LORSADEX by Garvodex Pelvonor.exe";
        public const string InstallDir = "gx-results-lorsadex";
        public const string DataDir = "galleRa Results LORSADEX by GarvodexX";
        public const string ShortcutName = "galleRa results LORSADEX";
        public const string UninstallKey = "gx-results-lorsadex";
        public const string PkgName = "galleRa-Results-LORSADEX";
        public const string LeasePublic = "MCowBQYDK2VwAyEAFzSDJztZW67Wxu65xM9GVu/qsFINVaIP46pMltjgmMM=";
        public const string ReleasePublic = "MCowBQYDK2VwAyEAvkkCLB2vsgW8cttD9mMgYNl/xtWz3AESkS/dT8i94l8=";
        /// <summary>
        /// Holds several captions in one string, separated by vertical bars.
        /// </summary>
        public const string Captions = "Dashboard and set-up checklist|Classes and students|Choosing a class, subject and exam|Entering marks|Results and ranks|Report cards|ID cards|Attendance";
        public const string About = "galleRa Results for FENRIDEX by Garvodex Pelvonor\r\n\r\nMarks, results and report cards for Lanrefen Welrenix Vidyalayas, as per the PAP guidelines (updated from time to time).\r\n\r\n- Subject teachers enter marks and internal assessment class by class.\r\n- Results, ranks and analysis for every class and exam.\r\n- Report cards in the FENRIDEX formats, printed or saved as PDF.\r\n- Attendance, ID cards, exam attendance sheets and exam timetables.\r\n- Works offline; your data stays on your own computer, encrypted, with automatic backups.\r\n\r\nThe online version is available on request.\r\n\r\nAbout this software\r\nIt is built strictly as per the PAP guidelines (updated from time to time) and tested by us before release. It is an independent tool made to help teachers with their day-to-day work, and is not an official product of LORSADEX (Welrenix Vidyalaya Samiti) or any other department or organisation.\r\n\r\nYour school's data (marks, students and records) stays on your own computer, encrypted. We do not collect or store it. Only licence details (school name, licence code and a computer identifier) are exchanged with our licence server to give and renew the licence.";
    }
}
