using System;
using System.Windows.Forms;

namespace Brinoren
{
    static class Program
    {
        /// <summary>
        /// The first copy opens the window and waits for signals; a later copy signals the first
        /// one and ends.
        /// </summary>
        [STAThread]
        static void Main()
        {
            using (var evnt = new SingleInstance.Event())
            {
                if (evnt.EventAlreadyExists())
                {
                    evnt.SignalEvent();
                    return;
                }
                var browser = new BrinorenBrowser();
                browser.eventSignalled = browser.evnt_EventSignalled;
                evnt.SetObject(browser);
                Application.Run(browser);
            }
        }
    }
}
