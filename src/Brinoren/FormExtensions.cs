using System.Windows.Forms;

namespace Brinoren
{
    public static class FormExtensions
    {
        /// <summary>
        /// Brings a minimised window back and activates it.
        /// </summary>
        public static void Restore(this Form form)
        {
            form.WindowState = FormWindowState.Normal;
            form.Activate();
        }
    }
}
