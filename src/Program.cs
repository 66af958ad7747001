/*
 * Starts the Windows Forms message loop on an STA thread with the launcher form.
 */
using System;
using System.Windows.Forms;

namespace MageLauncher
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new LauncherForm());
        }
    }
}
