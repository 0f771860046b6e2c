/*
 * UI tests that build the install Window in-process, show it, and drive it through private
 * controls read by reflection using their field names. Each instance starts its own StubServer,
 * routes the window's requests there through the static Core.ServerOverride, and points
 * XDG_DATA_HOME at the scratch folder so the request file lands in Dir. Dispose restores both
 * settings and closes the window. Until waits for background work by pumping the message loop
 * while it polls a condition. The override and the environment variable are process-wide, which is
 * why parallel test runs are disabled for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GxSetup.Tests
{
    /// <summary>The install window, as the program builds it, pointed at the stand-in as /server points it.</summary>
    public class WindowTests : Scratch
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own server.
        /// </summary>
        private readonly StubServer server = new StubServer();
        /// <summary>
        /// Saved so Dispose can restore the earlier value, even when that value is null.
        /// </summary>
        private readonly string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// Created lazily by Tab, so a test that fails before opening a tab leaves it null.
        /// </summary>
        private Window w;

        public WindowTests()
        {
            // Under Mono, LocalApplicationData (the request file's folder) follows XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
            Core.ServerOverride = server.Url;
        }

        public override void Dispose()
        {
            // The window is closed first, before the override is cleared and its server is
            // stopped.
            if (w != null) { w.Close(); w.Dispose(); }
            Core.ServerOverride = null;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
            server.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Reads a private instance field by name. If the field is renamed, GetField returns null
        /// and the call throws, which fails the test.
        /// </summary>
        private T Get<T>(string field) { return (T)typeof(Window).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w); }

        private TabPage Tab(string text)
        {
            if (w == null) { w = new Window("install"); w.Show(); }
            TabControl tabs = Get<TabControl>("tabs");
            // Single throws unless exactly one page has this caption. The assignment selects that
            // page and returns it.
            return tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(t => t.Text == text);
        }

        private static void Until(Func<bool> done)
        {
            // Each pass that finds the condition still false asserts the 20-second deadline, pumps
            // pending window messages so callbacks queued for the UI thread can run, and then
            // sleeps 20 ms.
            for (DateTime end = DateTime.Now.AddSeconds(20); !done(); Thread.Sleep(20))
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Lies under Dir because XDG_DATA_HOME points there. The name must match the one the
        /// window writes.
        /// </summary>
        private string ReqFile { get { return Path.Combine(Dir, "GarvodexX-installer-request-galleRaresultsLORSADEX.txt"); } }

        [Fact]
        public void InstallWithoutCodeAsksForItAndSendsNothing()
        {
            Tab("1. Install");
            // No code has been typed, so the window must answer without sending anything and leave
            // the code box editable.
            Get<Button>("go").PerformClick();
            Assert.Equal("Type the licence code like XXXXX-XXXXX-XXXXX-XXXXX.", Get<Label>("status").Text);
            Assert.True(Get<TextBox>("codeBox").Enabled);
        }

        [Fact]
        public void RequestNeedsStarredFieldsThenIsSentAndCheckedAsRejected()
        {
            Tab("3. Request a licence");
            Label msg = Get<Label>("rqMsg");
            // Clicked with every field empty: the message must appear and no request file may be
            // written.
            Get<Button>("rqSend").PerformClick();
            Assert.Equal("Please fill every field marked *.", msg.Text);
            Assert.False(File.Exists(ReqFile));

            Get<TextBox>("rqSchool").Text = "Demo School"; Get<TextBox>("rqPrincipal").Text = "A. Principal";
            Get<TextBox>("rqPerson").Text = "B. Teacher"; Get<TextBox>("rqEmail").Text = "b@school.example";
            Get<TextBox>("rqAddress").Text = "Town, District, State";
            Get<Button>("rqSend").PerformClick();
            // Stops on the success text or on the Firebrick error colour, so a server failure ends
            // the wait with a text mismatch rather than a timeout.
            Until(() => msg.Text.StartsWith("Request sent") || msg.ForeColor == Color.Firebrick);
            Assert.StartsWith("Request sent (number 1). Keep this program open", msg.Text);
            // The request file holds number|ticket, here 1 and the window's private ticket value.
            Assert.Equal("1|" + Get<string>("ticket"), File.ReadAllText(ReqFile));

            Button check = Get<Button>("rqCheck");
            // The check button is clicked only once the window has enabled it.
            Until(() => check.Enabled);
            check.PerformClick();
            Until(() => msg.Text != "Checking...");
            Assert.Equal("This request was not approved. Please contact support@vendor.example.", msg.Text);
        }

        [Fact]
        public void CheckOfAnUnknownRequestSaysNotFoundButAnOutageIsNotFinal()
        {
            // A pre-written request for number 99, which the server does not know, so the check
            // starts from a saved request.
            File.WriteAllText(ReqFile, "99|0123456789abcdef0123456789abcdef");
            Tab("3. Request a licence");
            Label msg = Get<Label>("rqMsg");
            Button check = Get<Button>("rqCheck");
            using (HttpListener busy = new HttpListener())
            {
                string url = "http://127.0.0.1:" + StubServer.FreePort();
                busy.Prefixes.Add(url + "/"); busy.Start();
                // Answers exactly one request with 503, which is enough for the single check that
                // follows.
                busy.BeginGetContext(ar => { HttpListenerResponse r = busy.EndGetContext(ar).Response; r.StatusCode = 503; r.Close(); }, null);
                Core.ServerOverride = url;
                check.PerformClick();
                Until(() => msg.Text != "Checking...");
                Assert.Equal("The licence server could not answer just now (error 503). Please check again later.", msg.Text);
                // After a 503 the poll timer must still exist, so a temporary outage keeps the
                // request pending.
                Assert.NotNull(Get<System.Windows.Forms.Timer>("pollT"));
            }
            // Back on the real stub an unknown request is a final answer, and the timer must be
            // cleared.
            Core.ServerOverride = server.Url;
            check.PerformClick();
            Until(() => msg.Text != "Checking...");
            Assert.Equal("This request was not found. Please send a new request.", msg.Text);
            Assert.Null(Get<System.Windows.Forms.Timer>("pollT"));
        }

        [Fact]
        public void SlideshowWrapsBothWays()
        {
            TabPage look = Tab("2. Take a look");
            Assert.Equal(8, Get<List<Image>>("shots").Count);
            Label cap = Get<Label>("cap"), count = Get<Label>("count");
            // Going back from the first picture wraps to the last one (8 / 8), and going forward
            // from there wraps to 1 / 8.
            look.Controls.OfType<Button>().Single(b => b.Text == "<").PerformClick();
            Assert.Equal("8 / 8", count.Text); Assert.Equal("Attendance", cap.Text);
            look.Controls.OfType<Button>().Single(b => b.Text == ">").PerformClick();
            Assert.Equal("1 / 8", count.Text); Assert.Equal("Dashboard and set-up checklist", cap.Text);
        }

        [Fact]
        public void AboutShowsTheWholeTextTheLinkAndTheNote()
        {
            TabPage about = Tab("About");
            Label text = about.Controls.OfType<Label>().Single(l => l.Text.StartsWith("galleRa Results for FENRIDEX"));
            // The preferred height at the label's width must fit in its real height, or part of
            // the text is clipped.
            Assert.True(text.GetPreferredSize(new Size(text.Width, 0)).Height <= text.Height, "the text runs past its label");
            Control link = about.Controls.OfType<LinkLabel>().Single();
            Control note = about.Controls.OfType<Label>().Single(l => l.Text.StartsWith("Windows may show"));
            // The link and the note must both sit below the text and end inside the tab's client
            // area.
            foreach (Control c in new[] { link, note })
                Assert.True(c.Top >= text.Bottom && c.Bottom <= about.ClientSize.Height, c.Text + " is hidden at " + c.Bounds);
        }
    }
}
