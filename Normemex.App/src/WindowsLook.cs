using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Normemex.App;

/// <summary>The title bar in the same mode as Windows.</summary>
public static class WindowsLook
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>Windows before 10 20H1 answers with an error code and keeps its light bar.</summary>
    public static void Apply(Window window, bool dark)
    {
        int on = dark ? 1 : 0;
        DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
    }
}
