// Stand-in for CefSharp (Chromium in a WinForms control), which is not served here: only the
// members that Brinoren uses or implements, under CefSharp's names. AngleSharp and AngleSharp.Js do
// the work: loading http(s) and file pages, their source and running scripts on them; the control
// draws the page's text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Js;

namespace CefSharp
{
    public interface IWebBrowser { }

    public interface IBrowser { }

    public interface IContextMenuParams { }

    public interface IFrame
    {
        bool IsMain { get; }
    }

    public interface IMenuModel
    {
        int Count { get; }

        bool Clear();

        string GetLabelAt(int index);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
    }

    public class MenuModel : IMenuModel
    {
        private readonly List<string> labels;

        public MenuModel(params string[] labels)
        {
            this.labels = new List<string>(labels);
        }

        public int Count => this.labels.Count;

        public bool Clear()
        {
            this.labels.Clear();
            return true;
        }

        public string GetLabelAt(int index) => this.labels[index];
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }

        public object Result { get; set; }

        public string Message { get; set; }
    }

    public class AddressChangedEventArgs : EventArgs
    {
        public string Address { get; set; }
    }

    public class FrameLoadEndEventArgs : EventArgs, IFrame
    {
        public IFrame Frame => this;

        public bool IsMain { get; set; }
    }

    public static class Cef
    {
        public static void EnableHighDPISupport()
        {
        }

        /// <summary>
        /// Ignores the settings and starts nothing, always returning true, whereas CefSharp's
        /// Cef.Initialize starts the Chromium engine with them.
        /// </summary>
        public static bool Initialize(WinForms.CefSettings settings)
        {
            return true;
        }
    }
}

namespace CefSharp.WinForms
{
    public class CefSettings
    {
        public bool MultiThreadedMessageLoop { get; set; }

        public string CachePath { get; set; }

        public void SetOffScreenRenderingBestPerformanceArgs()
        {
        }
    }

    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly IBrowsingContext context = BrowsingContext.New(Configuration.Default.WithDefaultLoader().WithJs());
        private string address;
        private IDocument document;

        public ChromiumWebBrowser(string address)
        {
            this.address = address;
        }

        public event EventHandler<AddressChangedEventArgs> AddressChanged;

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public IContextMenuHandler MenuHandler { get; set; }

        /// <summary>
        /// Loads the page on a worker thread, then raises AddressChanged and FrameLoadEnd there, as
        /// Chromium raises them off the window's thread. A failed load leaves an empty document.
        /// </summary>
        public void Load(string url)
        {
            this.address = url;
            Task.Run(async () =>
            {
                IDocument loaded;
                try
                {
                    loaded = url.StartsWith("file:")
                        ? await this.context.OpenAsync(r => r.Content(File.ReadAllText(new Uri(url).LocalPath)).Address(url))
                        : await this.context.OpenAsync(url);
                }
                catch
                {
                    loaded = await this.context.OpenNewAsync();
                }
                this.document = loaded;
                this.BeginInvoke((Action)this.Invalidate);
                this.AddressChanged?.Invoke(this, new AddressChangedEventArgs { Address = url });
                // One main-frame load end is raised per load; Chromium raises FrameLoadEnd for
                // each frame, child frames included.
                this.FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs { IsMain = true });
            });
        }

        public void Reload()
        {
            this.Load(this.address);
        }

        public Task<string> GetSourceAsync()
        {
            return Task.FromResult(this.document.DocumentElement.OuterHtml);
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            return Task.Run(() =>
            {
                try
                {
                    return new JavascriptResponse { Success = true, Result = this.document.ExecuteScript(script) };
                }
                catch (Exception e)
                {
                    return new JavascriptResponse { Message = e.Message };
                }
            });
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            this.Load(this.address);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Only the body's plain text is drawn, with no layout, styles or images, unlike
            // Chromium's rendering.
            TextRenderer.DrawText(e.Graphics, this.document?.Body?.TextContent, this.Font, this.ClientRectangle, this.ForeColor, TextFormatFlags.WordBreak);
        }

        /// <summary>
        /// A right click builds the default menu, lets MenuHandler change it and shows what is left.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Right)
            {
                return;
            }
            var model = new MenuModel("Back", "Forward", "Reload");
            // The handler gets null for the browser, frame and parameters, which CefSharp fills
            // in, and a fixed three-item model rather than Chromium's own menu.
            this.MenuHandler?.OnBeforeContextMenu(this, null, null, null, model);
            if (model.Count == 0)
            {
                return;
            }
            var menu = new ContextMenuStrip();
            for (var i = 0; i < model.Count; i++)
            {
                menu.Items.Add(model.GetLabelAt(i));
            }
            menu.Show(this, e.Location);
        }
    }
}
