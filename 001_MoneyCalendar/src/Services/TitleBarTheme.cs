/*
 * Makes native window title bars follow the app's light or dark theme by setting the DWM dark-mode
 * attribute. Register applies the theme to every Window as it loads and reapplies it to all open
 * windows when ThemeManager raises ThemeChanged. Each call to Register adds another class handler
 * and another subscription.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Money_Calendar.Services;

public static class TitleBarTheme
{
    const int UseImmersiveDarkMode = 20;
    const int UseImmersiveDarkModeLegacy = 19;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static void Register()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Apply((Window)sender)));

        ThemeManager.ThemeChanged += ApplyToOpenWindows;
    }

    public static void ApplyToOpenWindows()
    {
        foreach (Window window in Application.Current.Windows) Apply(window);
    }

    public static void Apply(Window window)
    {
        nint hwnd = new WindowInteropHelper(window).Handle;
        // The handle stays zero until the native window exists, so such a window is skipped here
        // and handled later by the Loaded handler.
        if (hwnd == IntPtr.Zero) return;
        int useDark = ThemeManager.IsDark ? 1 : 0;
        // If attribute 20 returns a nonzero result, the same value is sent again with attribute
        // 19.
        if (DwmSetWindowAttribute(hwnd, UseImmersiveDarkMode, ref useDark, sizeof(int)) != 0)
            DwmSetWindowAttribute(hwnd, UseImmersiveDarkModeLegacy, ref useDark, sizeof(int));
    }
}
