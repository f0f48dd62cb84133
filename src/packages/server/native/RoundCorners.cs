using System;
using System.Runtime.InteropServices;

namespace Welberen
{
    // Asks Windows 11 to round a window's corners, as its own menus are.
    internal static class RoundCorners
    {
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        // Windows before 11 answers with an error code and Mono has no dwmapi:
        // either way the window stays square, which is all that is lost.
        internal static void Apply(IntPtr handle)
        {
            int preference = DWMWCP_ROUND;
            try
            {
                DwmSetWindowAttribute(handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, sizeof(int));
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
    }
}
