using CefSharp;

namespace Brinoren
{
    /// <summary>
    /// Clears the browser's own context menu, so a right click on the page offers no menu.
    /// </summary>
    public class CustomMenuHandler : IContextMenuHandler
    {
        public void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            model.Clear();
        }
    }
}
