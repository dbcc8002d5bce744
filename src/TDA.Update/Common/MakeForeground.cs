using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PrileRex.TDA.Update.Common
{
    public static class MakeForeground
    {
        private const int _swRestore = 9;

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Restores and brings to the front the main window of a running process of that exe; true when the process runs.
        /// </summary>
        public static bool BringToForeground(string exeName)
        {
            var process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName)).FirstOrDefault();
            if (process == null)
            {
                return false;
            }

            if (process.MainWindowHandle != IntPtr.Zero)
            {
                ShowWindow(process.MainWindowHandle, _swRestore);
                SetForegroundWindow(process.MainWindowHandle);
            }
            return true;
        }
    }
}
