/*
 * Drives the program's window against a local server started by a shared fixture, checking what
 * the program sends through the lines the server prints. The fixture owns a hidden control on a
 * background message-loop thread, and OnUi marshals each window operation onto that one thread
 * through it. Private fields and protected handlers are reached by reflection. Open builds a
 * window and counts its FrameLoadEnd events, and Settle waits until that count stops changing.
 * Some tests start separate processes and query the X window with xprop or xdotool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Xunit;

namespace Brinoren.Tests
{
    /// <summary>
    /// Runs the portal and notification stand-in (stubs/server.js), keeping what it prints, and a
    /// window thread for the tests.
    /// </summary>
    public class StandIn : IDisposable
    {
        /// <summary>
        /// Filled from the process's reader thread, so every read locks the list, as Count does.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        public Control Ui;
        /// <summary>
        /// Redirecting stdout needs UseShellExecute off; the script path is relative to the
        /// directory the tests run in.
        /// </summary>
        private readonly Process server = Process.Start(new ProcessStartInfo("node", "../../../../../stubs/server.js 3000") { UseShellExecute = false, RedirectStandardOutput = true });

        public StandIn()
        {
            this.server.OutputDataReceived += (s, e) => { lock (this.Lines) this.Lines.Add(e.Data); };
            // Starts asynchronous reading after the handler is attached, so no early line is lost.
            this.server.BeginOutputReadLine();
            var ready = new ManualResetEventSlim();
            // Reading Handle forces the control's window to exist before Invoke is used; the
            // thread is a background one so it does not keep the test process alive.
            new Thread(() => { this.Ui = new Control(); var handle = this.Ui.Handle; ready.Set(); Application.Run(); }) { IsBackground = true }.Start();
            ready.Wait();
            // Ready once the server answers its root path; a refused connection while it starts
            // counts as not ready.
            JobTests.WaitFor(() => { try { return JobTests.Get("") != null; } catch (WebException) { return false; } });
        }

        public void Dispose()
        {
            this.server.Kill();
        }
    }

    /// <summary>
    /// The jobs of ../shared/JOBS.md through the window as the program makes it (run.sh test).
    /// </summary>
    public class JobTests : IClassFixture<StandIn>, IDisposable
    {
        private const string Url = "http://localhost:3000/";
        private readonly StandIn standIn;
        /// <summary>
        /// Set by Open on the UI thread; loads is raised with Interlocked from the browser's worker
        /// thread.
        /// </summary>
        private BrinorenBrowser form;
        private int loads;

        public JobTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// A missing name makes GetField return null, so the call throws rather than returning a
        /// default.
        /// </summary>
        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static string Get(string path)
        {
            return new WebClient().DownloadString(Url + path);
        }

        /// <summary>
        /// Polls up to 150 times, 100 ms apart (about 15 s), then asserts once more; a condition
        /// true at once is still checked twice.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition(), "timed out");
        }

        [Fact]
        public void StartOpensMaximisedPortalWindowWithTrayMenu()
        {
            this.Open();
            Assert.Equal("Brinoren", this.form.Text);
            // The X property shows the window as maximised.
            Assert.Contains("_NET_WM_STATE_MAXIMIZED_HORZ", Run("xprop", "-name Brinoren _NET_WM_STATE"));
            Assert.Equal(Url, Field<string>(this.form, "_currentAddress"));
            var icon = Field<NotifyIcon>(this.form, "_notifyIcon");
            Assert.True(icon.Visible);
            Assert.Equal("Brinoren", icon.Text);
            Assert.Equal(new[] { "Open", "", "Exit" }, icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
        }

        [Fact]
        public void SecondCopySignalsFirstWhichReloadsAndComesBack()
        {
            var first = Process.Start("mono", "Brinoren.exe");
            try
            {
                // Counts are cumulative over the fixture's log, so the baseline below is taken
                // just before the second copy starts.
                WaitFor(() => this.Count("GET /") > 2);
                Run("xdotool", "search --sync --onlyvisible --name ^Brinoren$ windowminimize --sync");
                var gets = this.Count("GET /");
                var second = Process.Start("mono", "Brinoren.exe");
                // The second copy must end within 20 s with code 0.
                Assert.True(second.WaitForExit(20000));
                Assert.Equal(0, second.ExitCode);
                // Passes once the first copy has loaded again and its window is visible again.
                WaitFor(() => this.Count("GET /") > gets && Run("xdotool", "search --onlyvisible --name ^Brinoren$") != "");
            }
            finally
            {
                // The first copy is killed even when an assertion fails.
                first.Kill();
            }
        }

        [Fact]
        public void SignInConnectsWithTokenAsDesktopClient()
        {
            this.SignInAndOpen("ann");
        }

        [Fact]
        public void SameTokenKeepsConnectionNewTokenReplacesItAndSignOutClosesIt()
        {
            var token = this.SignInAndOpen("bob");
            // Kept so the reload with the same token can be checked to leave the same object in
            // place.
            var socket = Field<object>(this.form, "_socket");
            this.Reload();
            Assert.Same(socket, Field<object>(this.form, "_socket"));
            Assert.Equal(1, this.Count($"connect token={token} client=desktop"));
            // Signing in as another user gives a new token; the next reload must connect with it
            // and disconnect the old one.
            var next = Get("signin?user=eve");
            this.Reload();
            WaitFor(() => this.Count($"connect token={next} client=desktop") == 1 && this.Count($"disconnect token={token}") == 1);
            Get("signout");
            this.Reload();
            WaitFor(() => Field<object>(this.form, "_socket") == null && this.Count($"disconnect token={next}") == 1);
        }

        [Fact]
        public void MinimiseAndRestoreSendWindowStateOnlyOnChange()
        {
            var token = this.SignInAndOpen("cid");
            this.OnUi(() => this.form.WindowState = FormWindowState.Minimized);
            WaitFor(() => this.Count($"notification token={token} close=False") == 1);
            this.OnUi(() => this.form.WindowState = FormWindowState.Normal);
            WaitFor(() => this.Count($"notification token={token} close=True") == 1);
            // Leaves a second for any further notification line to arrive before requiring exactly
            // two for this token.
            Thread.Sleep(1000);
            lock (this.standIn.Lines)
            {
                Assert.Equal(2, this.standIn.Lines.Count(l => l.StartsWith($"notification token={token}")));
            }
        }

        [Fact]
        public void NotificationShowsBalloonAndBlueIconUntilActivated()
        {
            var token = this.SignInAndOpen("dee");
            Assert.Equal("1", Get($"notify?token={token}&subject=Hello&body=World"));
            Form balloon = null;
            // The balloon is the open form whose Text is the body; OpenForms is read on the UI
            // thread.
            WaitFor(() => (balloon = this.OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "World"))) != null);
            Assert.Equal("Hello", Field<string>(balloon, "title"));
            // False on the UI thread means the balloon was made on that thread.
            Assert.False(this.OnUi(() => balloon.InvokeRequired));
            // Compares the tray icon's pixel at (8, 8), which must not be white while the
            // notification is pending.
            Assert.NotEqual(Color.White.ToArgb(), this.IconColour());
            // Calls the protected OnActivated directly instead of giving the window real focus.
            this.OnUi(() => Invoke(this.form, typeof(Form), "OnActivated"));
            Assert.Equal(Color.White.ToArgb(), this.IconColour());
        }

        [Fact]
        public void BlankPortalPageFallsBackToLocalIndex()
        {
            this.Open();
            // Nothing listens on port 1, so the load fails and the program is expected to move to
            // a local index.html.
            Field<ChromiumWebBrowser>(this.form, "_browser").Load("http://localhost:1/");
            WaitFor(() => Field<string>(this.form, "_currentAddress").EndsWith("/index.html"));
        }

        [Fact]
        public void TrayOpenAndDoubleClickReloadAndBringWindowBack()
        {
            this.Open();
            var icon = Field<NotifyIcon>(this.form, "_notifyIcon");
            this.OnUi(() => this.form.WindowState = FormWindowState.Minimized);
            WaitFor(() => Run("xprop", "-name Brinoren _NET_WM_STATE").Contains("HIDDEN"));
            // Raises the tray double-click by calling the protected handler.
            this.OnUi(() => Invoke(icon, typeof(NotifyIcon), "OnDoubleClick"));
            WaitFor(() => this.OnUi(() => this.form.WindowState) != FormWindowState.Minimized);
            this.Settle();
            this.OnUi(this.form.Hide);
            var loaded = this.loads;
            // Item 0 is Open; the window must be visible as soon as the click returns, with a new
            // load to follow.
            this.OnUi(icon.ContextMenuStrip.Items[0].PerformClick);
            Assert.True(this.OnUi(() => this.form.Visible));
            WaitFor(() => this.loads > loaded);
        }

        [Fact]
        public void TrayExitEndsProgram()
        {
            // Runs the test assembly as its own process, entering TrayExit.Main; 30 s is allowed.
            var exit = Process.Start("mono", "Brinoren.Tests.exe");
            Assert.True(exit.WaitForExit(30000));
            Assert.Equal(0, exit.ExitCode);
        }

        [Fact]
        public void CloseBoxHidesWindowToTray()
        {
            this.Open();
            this.OnUi(this.form.Close);
            Assert.False(this.OnUi(() => this.form.Visible));
            // Closing only hid the window; the form is still usable.
            Assert.False(this.form.IsDisposed);
        }

        [Fact]
        public void ResizeReloadsPageOnceResizingHasPaused()
        {
            this.Open();
            var loaded = this.loads;
            // Five sizes, 600 to 680 in steps of 20, 100 ms apart; only one extra load may follow
            // once they stop.
            for (var width = 600; width <= 680; width += 20)
            {
                this.OnUi(() => this.form.Size = new Size(width, 480));
                Thread.Sleep(100);
            }
            WaitFor(() => this.loads > loaded);
            this.Settle();
            Assert.Equal(loaded + 1, this.loads);
        }

        [Fact]
        public void RightClickMenuIsCleared()
        {
            this.Open();
            var model = new MenuModel("Back", "Forward", "Reload");
            // Calls the handler directly with a model holding three labels; all must be removed.
            Field<ChromiumWebBrowser>(this.form, "_browser").MenuHandler.OnBeforeContextMenu(null, null, null, null, model);
            Assert.Equal(0, model.Count);
        }

        [Fact]
        public void InstallerShowsInstallingAndUninstalling()
        {
            var installer = new Installer();
            Assert.Equal("Installing Application...", this.MessageOf(() => installer.Install(new Hashtable())));
            Assert.Equal("Uninstalling Application...", this.MessageOf(() => installer.Uninstall(new Hashtable())));
        }

        public void Dispose()
        {
            // Signs out after every test so the next one starts without a token, and disposes the
            // tray icon so none is left behind.
            Get("signout");
            if (this.form != null)
            {
                this.OnUi(() => { Field<NotifyIcon>(this.form, "_notifyIcon").Dispose(); this.form.Dispose(); });
            }
        }

        private static string Run(string fileName, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the process closes its output.
            return process.StandardOutput.ReadToEnd();
        }

        private static void Invoke(object owner, Type type, string method)
        {
            // Passes EventArgs.Empty as the only argument, which fits the On... handlers called
            // here.
            type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, new object[] { EventArgs.Empty });
        }

        private T OnUi<T>(Func<T> function)
        {
            // Runs on the fixture's UI thread and waits for the result.
            return (T)this.standIn.Ui.Invoke(function);
        }

        private void OnUi(Action action)
        {
            this.standIn.Ui.Invoke(action);
        }

        private int Count(string line)
        {
            lock (this.standIn.Lines)
            {
                // Only whole lines equal to the given text are counted.
                return this.standIn.Lines.Count(l => l == line);
            }
        }

        private int IconColour()
        {
            return this.OnUi(() => Field<NotifyIcon>(this.form, "_notifyIcon").Icon.ToBitmap().GetPixel(8, 8).ToArgb());
        }

        /// <summary>
        /// Makes the window as Program.Main does, and waits until its first loads are over.
        /// </summary>
        private void Open()
        {
            // Built on the fixture's UI thread so the window and its controls belong to that
            // thread.
            this.form = this.OnUi(() => new BrinorenBrowser());
            Field<ChromiumWebBrowser>(this.form, "_browser").FrameLoadEnd += (s, e) => Interlocked.Increment(ref this.loads);
            // Waits until the window has recorded an address.
            WaitFor(() => Field<string>(this.form, "_currentAddress") != null);
            this.Settle();
        }

        private string SignInAndOpen(string user)
        {
            var token = Get("signin?user=" + user);
            this.Open();
            WaitFor(() => this.Count($"connect token={token} client=desktop") == 1);
            return token;
        }

        private void Reload()
        {
            var loaded = this.loads;
            Field<ChromiumWebBrowser>(this.form, "_browser").Reload();
            WaitFor(() => this.loads > loaded);
            this.Settle();
        }

        private void Settle()
        {
            // Samples the load count every second and returns once it stays the same for one
            // second; with 3 loads, seen becomes 3, the loop sleeps, and ends if loads is still 3,
            // so it always waits at least a second.
            for (var seen = -1; seen != this.loads; Thread.Sleep(1000))
            {
                seen = this.loads;
            }
        }

        private string MessageOf(Action action)
        {
            // BeginInvoke keeps the test thread free while the message box waits on the UI thread;
            // the later OnUi calls still run there while the box is open.
            this.standIn.Ui.BeginInvoke(action);
            Form box = null;
            // Takes the newest open form whose type is named MessageBoxForm.
            WaitFor(() => (box = this.OnUi(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "MessageBoxForm"))) != null);
            this.OnUi(box.Close);
            // The text field is read after closing, from the form object still held.
            return Field<string>(box, "msgbox_text");
        }
    }

    /// <summary>
    /// Run by TrayExitEndsProgram: starts the program and clicks Exit in its tray menu once the page
    /// is up (Mono's Exit can hang while another thread runs a static constructor).
    /// </summary>
    public static class TrayExit
    {
        public static void Main()
        {
            new Thread(() =>
            {
                // Waits for the first window to have an address, then allows two more seconds
                // before clicking item 2, Exit, on the form's own thread.
                JobTests.WaitFor(() => Application.OpenForms.Count > 0 && JobTests.Field<string>(Application.OpenForms[0], "_currentAddress") != null);
                Thread.Sleep(2000);
                var form = Application.OpenForms[0];
                form.Invoke((Action)JobTests.Field<NotifyIcon>(form, "_notifyIcon").ContextMenuStrip.Items[2].PerformClick);
            }) { IsBackground = true }.Start();
            // Runs the program's Main on this thread; it returns only when its message loop ends.
            typeof(BrinorenBrowser).Assembly.EntryPoint.Invoke(null, null);
            // Reached only if Main returned instead of the process ending, giving code 1, which
            // fails the test's expected 0.
            Environment.Exit(1);
        }
    }
}
