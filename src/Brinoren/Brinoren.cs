/*
 * Hosts a web page in a maximised Chromium window with a tray icon, and relays server push
 * messages to that icon as balloon tips. Each page load reads a token from the page. A changed
 * token replaces the socket.io connection, and an empty one only drops it. The socket's
 * notification handler moves onto the UI thread to change the icon and show a balloon. Activation,
 * deactivation, minimising and resizing go through TurnNotification to tell the server whether the
 * user is looking at the window. Closing the window only hides it, the tray menu's Exit ends the
 * process, and a separate installer class shows a message box after each base install or uninstall
 * step.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using CefSharp.WinForms;
using CefSharp;
using Quobject.SocketIoClientDotNet.Client;
using Quobject.EngineIoClientDotNet.Client.Transports;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brinoren.Properties;
using SingleInstance;
using System.Runtime.InteropServices;






namespace Brinoren
{
    /// <summary>
    /// The RunInstaller attribute lets installer tools such as InstallUtil find this class; each
    /// step runs the base action first and then shows its message box.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;

        public Installer()
        {
            InitializeComponent();
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            MessageBox.Show("Installing Application...");
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);
            MessageBox.Show("Uninstalling Application...");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }

    public class BrinorenBrowser : Form
    {
        /// <summary>
        /// Order matters: on is 0 and off is 1, and TurnNotification adds the two values to tell a
        /// real change from a repeat.
        /// </summary>
        enum State
        {
            on,
            off
        }



        /// <summary>
        /// Last state recorded by TurnNotification; it starts as on (the default value 0) until the
        /// constructor sets it.
        /// </summary>
        State _current_state;

        /// <summary>
        /// Delegate that SingleInstance.Event invokes on this form's thread when another instance
        /// signals the shared event.
        /// </summary>
        public EventSignalledHandler eventSignalled;
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        /// <summary>
        /// Updated by every AddressChanged event and read only by RefreshIfNeded.
        /// </summary>
        private string _currentAddress;
        /// <summary>
        /// Starts null, so the first evaluation, even of an empty token, counts as a change.
        /// </summary>
        private string _token;
        private ChromiumWebBrowser _browser;
        /// <summary>
        /// Null while logged out; replaced on every token change.
        /// </summary>
        private Socket _socket;
        private NotifyIcon _notifyIcon;
        private System.Windows.Forms.Timer _reloadTimer;
        private System.ComponentModel.IContainer components;

        public BrinorenBrowser()
        {
            this.InitializeComponent();
            this.InitBrowser();
            this.FormClosing += BrinorenBrowser_FormClosing;
            var container = new System.ComponentModel.Container();
            _notifyIcon = new NotifyIcon(container)
            {

                ContextMenuStrip = new ContextMenuStrip(),
                Icon = Resources.BrinorenWhite,
                Text = "Brinoren",
                Visible = true
            };
            _notifyIcon.ContextMenuStrip.Items.Add(
             ToolStripMenuItemWithHandler("Open", "", ShowBrowser)

            );
            _notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            _notifyIcon.ContextMenuStrip.Items.Add(
                ToolStripMenuItemWithHandler("Exit", "", CloseBrowser)
            );
            this._notifyIcon.DoubleClick += new System.EventHandler(this.ShowBrowser);
            this._notifyIcon.BalloonTipClicked += new System.EventHandler(this.ShowBrowser);
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Activated += BrinorenBrowser_Activated;



            this.Deactivate += BrinorenBrowser_Deactivate;
            // Debounce timer: 500 ms after the last Resize, its tick re-enters
            // BrinorenBrowser_Resize with the timer as sender.
            _reloadTimer = new System.Windows.Forms.Timer { Interval = 500 };
            _reloadTimer.Tick += BrinorenBrowser_Resize;
            this.Resize += BrinorenBrowser_Resize;
            this.Show();
            // Set after Show, since showing can raise Activated and run TurnNotification before
            // this line.
            _current_state = State.off;
        }

        private void InitBrowser()
        {

            
           
            CefSettings settings = new CefSettings();
            settings.SetOffScreenRenderingBestPerformanceArgs();
            settings.MultiThreadedMessageLoop = true;
            // The cache lives under the user's local application data folder, so browser data
            // persists between runs.
            settings.CachePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Brinoren";
            Cef.EnableHighDPISupport();
            // CefSharp allows Cef.Initialize only once per process and before any
            // ChromiumWebBrowser exists, so only one BrinorenBrowser can be built.
            Cef.Initialize(settings);
            // The start address comes from the WebPageURL config value.
            _browser = new ChromiumWebBrowser(Helper.GetConfigValue("WebPageURL"));
            this.Controls.Add(_browser);
            _browser.Dock = DockStyle.Fill;
            _browser.FrameLoadEnd += Browser_DocumentCompleted;
            _browser.AddressChanged += Browser_AddressChanged;
            _browser.MenuHandler = new CustomMenuHandler(); 

        }

        private void Browser_AddressChanged(object sender, AddressChangedEventArgs e)
        {
            _currentAddress = e.Address;
        }

        private void BrinorenBrowser_Resize(object sender, EventArgs e)
        {
            // Minimising turns notifications on; any other resize reloads the page and turns them
            // off once the resizing has paused: a drag raises Resize many times, each one restarts
            // the timer, and its tick comes back here. Reload errors are ignored.
            _reloadTimer.Stop();
            if (this.WindowState == FormWindowState.Minimized)
            {
                TurnNotification(State.on);
                return;
            }

            if (sender != _reloadTimer)
            {
                _reloadTimer.Start();
                return;
            }

            try
            {
                _browser.Reload();
            }
            catch
            {
                // Do nothing
            }

            TurnNotification(State.off);
        }

        private void TurnNotification(State state) {
           
            // The sum is 1 only on a change, e.g. off then on gives 1+0; a repeat gives 0 or 2 and
            // returns without emitting.
            if ((int)_current_state + (int)state != 1) {
                return;
            }
            _current_state = state;
            // Emits only when a notification handler is already registered on the socket; the new
            // state is recorded either way.
            if (_socket != null && _socket.HasListeners("notification"))
            {
                var obj = new JObject();
                // close is the string True when the user is looking at the window (off) and False
                // when notifications should show (on).
                obj.Add("close", State.off == state ? "True" : "False");
                _socket.Emit("notification", obj);
            }
        }

        private void BrinorenBrowser_Deactivate(object sender, EventArgs e)
        {
            TurnNotification(State.on);
        }

        private void BrinorenBrowser_Activated(object sender, EventArgs e)
        {

            // Toggling Visible off and on and restoring the white icon undoes the blue icon that
            // PushNotification sets.
            _notifyIcon.Visible = false;
            _notifyIcon.Visible = true;
            _notifyIcon.Icon = Resources.BrinorenWhite;
            TurnNotification(State.off);
        }

        /// <summary>
        /// Needs a non-null _socket; every caller checks before calling.
        /// </summary>
        private void LogOut()
        {
            _socket.Disconnect();
            _socket = null;
        }

        /// <summary>
        /// Runs from a task continuation, not on the UI thread; an empty token only ends the
        /// current connection.
        /// </summary>
        public void TokenChanged(string token)
        {

            if (token == "")
            {
                if (_socket != null) this.LogOut();
                return;
            }

            // A new token replaces the connection of the old one.
            if (_socket != null) this.LogOut();

            var queryPara = new Dictionary<string, string> { { "token", token }, { "client", "desktop" } };
            IO.Options op = new IO.Options();
            op.Query = queryPara;
            // The server gets the token and the client kind as query parameters; the base address
            // comes from the NotificationsSocketPath config value.
            _socket = IO.Socket(Helper.GetConfigValue("NotificationsSocketPath"), op);

            // The notification handler is registered only below, so this call records off and
            // sends nothing.
            TurnNotification(State.off);

            _socket.On("notification", (data) =>
            {
                // The payload is read as a JSON object with subject and body fields;
                // Control.Invoke runs PushNotification on the form's thread and blocks until it
                // finishes.
                JToken msg = data as JToken;
                var title = msg.Value<string>("subject");
                var text = msg.Value<string>("body");
                this.Invoke((Action)(() => PushNotification(title, text)));
                return;
            });
        }

        public void PushNotification(String title, String text)
        {

            // The blue icon marks unread messages until Activated restores the white one; the
            // balloon asks for 3000 ms, and clicking it opens the window.
            _notifyIcon.Icon = Resources.BrinorenBlueTransparent;
            this._notifyIcon.ShowBalloonTip(3000, title, text, ToolTipIcon.None);
            if (this.Visible) FlashWindow.Flash(this, 3);
        }

        private void RefreshIfNeded()
        {
            // Does nothing for a null address; an address containing lock-page is shown in a
            // message box.
            if (_currentAddress == null) return;
            if (_currentAddress.Contains("lock-page"))
            {
                System.Windows.Forms.MessageBox.Show(_currentAddress);
                return;
            }
        }

        private void ShowBrowser()
        { 
            // Reloads first, then brings the window back from whichever state it is in: minimised,
            // hidden or in the background.
            this._browser.Reload();
            if (WindowState == System.Windows.Forms.FormWindowState.Minimized)
                this.Restore();
            else if (!this.Visible)
                this.Show();
            else
                this.Activate();
        }

        private ToolStripMenuItem ToolStripMenuItemWithHandler(string displayText, string tooltipText,
            EventHandler eventHandler)
        {
            var item = new ToolStripMenuItem(displayText);
            // A null handler leaves the item without a click action.
            if (eventHandler != null) { item.Click     += eventHandler; }
            item.ToolTipText = tooltipText;
            return item;
        }

        private void ShowBrowser(object sender, EventArgs e)
        {
            this.ShowBrowser();
        }

        private void CloseBrowser(object sender, EventArgs e)
        {
            // The tray icon is hidden before Environment.Exit so it does not stay in the tray
            // after the process ends.
            this._notifyIcon.Visible = false;
            Environment.Exit(0);
        }

        private void BrinorenBrowser_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a user close becomes a hide; closes for other reasons, such as shutdown, go
            // ahead.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
        }


        private void Browser_DocumentCompleted(object sender, FrameLoadEndEventArgs e)
        {

            var token = "";
            // Reads the content of the first element named chat-token; if the page has none the
            // script fails and token stays empty.
            var getUserToken = "document.getElementsByName('chat-token')[0].content;";
           
            // Only main-frame loads check for a blank page, but the token is read after every
            // frame load.
            if (e.Frame.IsMain)
            {
                _browser.GetSourceAsync()
                    .ContinueWith(taskHtml =>
                    {
                        // A source equal to the empty document counts as a failed load, so the
                        // window falls back to index.html in the current working directory.
                        if (taskHtml.Result == "<html><head></head><body></body></html>")
                        {
                            var path = Directory.GetCurrentDirectory();
                           
                            try
                            {
                                new Uri(path + "\\index.html");
                            }
                            catch
                            {
                                MessageBox.Show("baylus");
                            }
                            _browser.Load(new Uri(path + "\\index.html").AbsoluteUri);
                        }

                    });

            }
            _browser.EvaluateScriptAsync(getUserToken)
            .ContinueWith(x =>
            {
                var response = x.Result;

                // A failed or null result keeps token empty, which TokenChanged treats as a
                // logout.
                if (response.Success && response.Result != null)
                {
                    token = (string)response.Result;
                }
                // Only a changed token reconnects, so reloads with the same login reuse the
                // socket. The exchange reads and writes _token at once, so that of several loads
                // that end together only one sees the change.
                if (System.Threading.Interlocked.Exchange(ref _token, token) == token) return;
                this.TokenChanged(token);
            });
        }

        /// <summary>
        /// Brings the window forward when another instance signals; Event.WaitForSignal is the
        /// caller side.
        /// </summary>
        public void evnt_EventSignalled()
        {
            this.ShowBrowser();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1091, 546);
            this.Icon = Resources.BrinorenBlueTransparent;
            this.Name = "BrinorenBrowser";
            this.Text = "Brinoren";
            this.ResumeLayout(false);
        }
    }
}
