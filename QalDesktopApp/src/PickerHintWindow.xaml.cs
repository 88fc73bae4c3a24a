/*
 * Shows a small click-through hint bar near the top of the work area that names the element under
 * the picker. Its window styles are set the same way as the highlight overlay, after the native
 * handle exists. SetCandidate rewrites the text for each new candidate element.
 */
using System.Windows;
using System.Windows.Interop;

namespace QalDesktop.App;

public partial class PickerHintWindow : Window
{
    private const int ExtendedStyleIndex = -20;
    private const long TransparentStyle = 0x20;
    private const long ToolWindowStyle = 0x80;
    private const long NoActivateStyle = 0x08000000;

    public PickerHintWindow()
    {
        InitializeComponent();
        // Localization is applied before the position is computed, so the layout uses the window's
        // declared Width.
        QalLocalization.Apply(this);
        // Centres the bar horizontally in the work area and sets it 18 px below the work area's
        // top edge. The taskbar is excluded because WorkArea is used.
        Left = SystemParameters.WorkArea.Left + ((SystemParameters.WorkArea.Width - Width) / 2);
        Top = SystemParameters.WorkArea.Top + 18;
        // The handle is only available once SourceInitialized fires. Adding transparent,
        // tool-window and no-activate bits keeps the hint from taking focus or clicks.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            var style = GetWindowLongPtr(handle, ExtendedStyleIndex).ToInt64();
            SetWindowLongPtr(handle, ExtendedStyleIndex, new IntPtr(style | TransparentStyle | ToolWindowStyle | NoActivateStyle));
        };
    }

    public void SetCandidate(string name, string type)
    {
        // With a blank name, the text shows only the type and also mentions that right-click
        // cancels. With a name, it shows type and name plus the click prompt.
        HintText.Text = string.IsNullOrWhiteSpace(name)
            ? $"{type} · " + QalLocalization.T("click to select · right-click cancels", "clique para selecionar · botão direito cancela")
            : $"{type} · {name} · " + QalLocalization.T("click to select", "clique para selecionar");
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);
}
