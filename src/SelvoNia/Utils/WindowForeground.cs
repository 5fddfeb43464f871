/*
 * Brings a form to the front. It returns true at once if the form already has the foreground;
 * otherwise it restores, activates and forces the form forward, then returns false even when that
 * succeeds.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SelvoNia.Utils
{
    class WindowForeground
    {
        private const int VK_LCONTROL = 0xA2; //Left Control key code   
        private const int EXTENDEDKEY = 0x1;
        private const int KEYUP = 0x2;

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);  // Win32 API  
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern void keybd_event(
                byte bVk,
                byte bScan,
                uint dwFlags,
                int dwExtraInfo
        );
        public static bool BringToFront(Form winForm)
        {
            if (WindowForeground.GetForegroundWindow() == winForm.Handle)
                return true;

            winForm.Show();

            //steps to forground just in case an update window is covering
            if (winForm.WindowState == FormWindowState.Minimized)
                winForm.WindowState = FormWindowState.Normal;

            winForm.Focus();
            winForm.Activate();

            // A synthetic left Control press and release counts as input to this process, which is
            // one of the conditions under which Windows lets SetForegroundWindow take the
            // foreground.
            keybd_event(VK_LCONTROL,
                0x45,
                EXTENDEDKEY, //0 for key press
                0);

            // Simulate a key release  
            keybd_event(VK_LCONTROL,
                0x45,
                (EXTENDEDKEY | KEYUP),
                0);

            SetForegroundWindow(winForm.Handle);
            return false;

        }
    }
}
