/*
 * Overlays a borderless highlight rectangle on a screen region. The constructor's handler adds
 * extended window styles once the native handle exists, and Place shows the window if needed. It
 * then moves and resizes it around the given bounds, keeping it topmost.
 */
using System.Windows;
using System.Windows.Interop;

namespace QalDesktop.App;

public partial class PickerHighlightWindow : Window
{
    /// <summary>
    /// Win32 GWL_EXSTYLE index, used to read and write the extended style bits.
    /// </summary>
    private const int ExtendedStyleIndex = -20;
    /// <summary>
    /// WS_EX_TRANSPARENT lets mouse input pass through the overlay to whatever lies beneath.
    /// </summary>
    private const long TransparentStyle = 0x20;
    private const long ToolWindowStyle = 0x80;
    private const long NoActivateStyle = 0x08000000;
    /// <summary>
    /// SWP_NOACTIVATE and SWP_SHOWWINDOW flags for SetWindowPos.
    /// </summary>
    private const uint NoActivate = 0x0010;
    private const uint ShowWindow = 0x0040;

    public PickerHighlightWindow()
    {
        InitializeComponent();
        // The handle only exists after SourceInitialized, so the style change must wait for this
        // event. The existing bits are ORed in, not replaced.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            var style = GetWindowLongPtr(handle, ExtendedStyleIndex).ToInt64();
            SetWindowLongPtr(handle, ExtendedStyleIndex, new IntPtr(style | TransparentStyle | ToolWindowStyle | NoActivateStyle));
        };
    }

    public void Place(int x, int y, int width, int height)
    {
        if (!IsVisible) Show();
        var handle = new WindowInteropHelper(this).Handle;
        // Inserting after -1 (HWND_TOPMOST) keeps the overlay above other windows. The box grows 3
        // px on every side with an 8 px minimum: x=50, width=100 gives x=47, width=106, and width
        // 0 gives 8.
        SetWindowPos(handle, new IntPtr(-1), x - 3, y - 3, Math.Max(8, width + 6), Math.Max(8, height + 6), NoActivate | ShowWindow);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
}
