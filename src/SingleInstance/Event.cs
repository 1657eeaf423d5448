/*
 * Keeps one running instance per session through a named kernel event. The first Event to be built
 * creates the event and starts a thread that waits on it. A later process finds the existing
 * event, reports that through EventAlreadyExists, and can call SignalEvent. Each signal makes the
 * waiting thread reset the event and invoke the form's eventSignalled delegate on the UI thread,
 * so SetObject must supply a form before any signal arrives. Dispose closes the handle and also
 * disposes that form.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SingleInstance {
    public class Event : IDisposable
    {
        private bool disposed;
        private const uint INFINITE = 0xffffffff;
        /// <summary>
        /// The Local prefix keeps the name in the current session's namespace, so instances in
        /// other sessions do not see it.
        /// </summary>
        private const string EVENT_NAME = "Local\\name_of_your_event";
        /// <summary>
        /// Access rights for OpenEvent: SYNCHRONIZE to wait on the handle and EVENT_MODIFY_STATE to
        /// set it.
        /// </summary>
        private const uint SYNCHRONIZE = 0x00100000;
        private const uint EVENT_MODIFY_STATE = 0x0002;
        private bool eventAlreadyExists;

        private Brinoren.BrinorenBrowser form;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(IntPtr hHandle, uint
        dwMilliseconds);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool
        bManualReset, bool bInitialState, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool SetEvent(IntPtr hEvent);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenEvent(
        uint dwDesiredAccess,
        bool bInheritable,
        string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool CloseHandle(IntPtr hHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ResetEvent(IntPtr hEvent);

        private IntPtr eventHandle = IntPtr.Zero;
        public Event()
        {
            // Success here means another process already created the event.
            eventHandle = OpenEvent(SYNCHRONIZE | EVENT_MODIFY_STATE, false, EVENT_NAME);

            if (eventHandle == IntPtr.Zero)
            {
                // Manual reset and initially unsignalled, so the waiter blocks until SignalEvent
                // and stays released until ResetEvent.
                eventHandle = CreateEvent(IntPtr.Zero, true, false, EVENT_NAME);
                if (eventHandle != IntPtr.Zero)
                {
                    Thread thread = new Thread(new ThreadStart(WaitForSignal));
                    thread.Start();
                }
            }
            else
            {
                eventAlreadyExists = true;
            }
        }

        ~Event()
        {
            Dispose(false);
        }

        public bool EventAlreadyExists()
        {
            return eventAlreadyExists;
        }

        public void SignalEvent()
        {
            // Does nothing when neither opening nor creating the event succeeded.
            if (eventHandle != IntPtr.Zero)
            {
                SetEvent(eventHandle);
            }
        }
        public void SetObject(Brinoren.BrinorenBrowser obj)
        {
            form = obj;
        }

        private void WaitForSignal()
        {
            while (true)
            {
                // 0 is WAIT_OBJECT_0, meaning the event was signalled; any other result ends the
                // loop and the thread.
                if (WaitForSingleObject(eventHandle, INFINITE) == 0)
                {
                    // Reset comes first, because a manual-reset event would otherwise stay
                    // signalled and the loop would spin.
                    ResetEvent(eventHandle);
                    // Control.Invoke blocks this thread until the delegate has run on the form's
                    // thread.
                    form.Invoke(form.eventSignalled);
                }
                else
                {
                    break;
                }
            }
        }

        protected virtual void Dispose(bool disposeManagedResources)
        {
            // The disposed flag makes repeat calls do nothing; the finalizer path skips the form
            // and only closes the handle.
            if (!disposed)
            {
                if (disposeManagedResources)
                {
                    // dispose managed resources
                    if (form != null)
                    {
                        form.Dispose();
                        form = null;
                    }
                }

                // free native resources
                if (eventHandle != IntPtr.Zero)
                {
                    CloseHandle(eventHandle);
                }

                eventHandle = IntPtr.Zero;

                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
