/*
 * Lets the user pick a UI Automation element in another application by clicking it. PickAsync
 * installs a global low-level mouse hook, shows the hint window and starts a 70 ms timer. On each
 * tick the timer resolves the element under the cursor, outlines it with the highlight window and
 * stores it as the candidate. The hook swallows left and right clicks: a left release completes
 * the returned task with a description of the candidate, and a right release completes it with
 * null. Complete tears down the timer, windows and hook before resolving the task, so one pick is
 * active at a time, and Dispose cancels an active pick.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;
using QalDesktop.Core;

namespace QalDesktop.App;

internal sealed class AutomationElementPicker : IDisposable
{
    private const int LowLevelMouseHook = 14;
    private const int LeftButtonDown = 0x0201;
    private const int LeftButtonUp = 0x0202;
    private const int RightButtonDown = 0x0204;
    private const int RightButtonUp = 0x0205;

    private readonly Dispatcher dispatcher;
    private readonly DispatcherTimer timer;
    private readonly PickerHighlightWindow highlight = new();
    private readonly PickerHintWindow hint = new();
    /// <summary>
    /// The delegate is held in a field so it stays alive as long as native code holds the callback
    /// pointer given to SetWindowsHookEx.
    /// </summary>
    private readonly HookProcedure hookProcedure;
    /// <summary>
    /// This is non-null only while a pick is active; PickAsync rejects a second pick while it is
    /// set.
    /// </summary>
    private TaskCompletionSource<SelectedElementInfo?>? completion;
    private AutomationElement? candidate;
    private nint hook;
    /// <summary>
    /// Each flag is set when a button press is swallowed, so only the release paired with it is
    /// swallowed and acted on; a release whose press came before the pick started passes through.
    /// </summary>
    private bool suppressLeft;
    private bool suppressRight;
    private bool disposed;

    public AutomationElementPicker(Dispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
        hookProcedure = MouseHook;
        // The timer runs on the given dispatcher, so RefreshCandidate and the highlight and hint
        // windows stay on the same thread.
        timer = new DispatcherTimer(DispatcherPriority.Input, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(70)
        };
        timer.Tick += (_, _) => RefreshCandidate();
    }

    public Task<SelectedElementInfo?> PickAsync()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (completion is not null)
            throw new InvalidOperationException(
                QalLocalization.T("Object selection is already active.", "A seleção de objeto já está ativa."));

        // Continuations run asynchronously, so code awaiting the pick does not run inline inside
        // Complete's TrySetResult call.
        completion = new TaskCompletionSource<SelectedElementInfo?>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var process = Process.GetCurrentProcess();
        using var module = process.MainModule;
        // The hook is given the handle of this process's main module, or zero when that module
        // cannot be read; thread id 0 makes the hook cover the whole desktop.
        var moduleHandle = module is null ? nint.Zero : GetModuleHandle(module.ModuleName);
        hook = SetWindowsHookEx(LowLevelMouseHook, hookProcedure, moduleHandle, 0);
        if (hook == nint.Zero)
        {
            var error = Marshal.GetLastWin32Error();
            // Clearing completion lets a later PickAsync try again instead of reporting that a
            // selection is already active.
            completion = null;
            throw new InvalidOperationException(
                $"{QalLocalization.T("The Windows object selector could not start", "Não foi possível iniciar o seletor de objetos do Windows")} ({error}).");
        }

        hint.Show();
        timer.Start();
        // An immediate refresh places the highlight without waiting for the first 70 ms tick.
        RefreshCandidate();
        return completion.Task;
    }

    private void RefreshCandidate()
    {
        if (!GetCursorPos(out var point))
            return;
        try
        {
            var element = AutomationElement.FromPoint(new Point(point.X, point.Y));
            // Ignora a janela escura do seletor e o próprio QAL Desktop.
            if (element.Current.ProcessId == Environment.ProcessId)
                return;
            var bounds = element.Current.BoundingRectangle;
            // Empty, sub-2-pixel or non-finite bounds are skipped and the previous candidate is
            // kept; a 1×30 rectangle, for example, is ignored.
            if (bounds.IsEmpty || bounds.Width < 2 || bounds.Height < 2 || !IsFinite(bounds))
                return;
            candidate = element;
            var type = FriendlyControlType(element.Current.ControlType);
            highlight.Place(
                (int)Math.Round(bounds.X),
                (int)Math.Round(bounds.Y),
                (int)Math.Round(bounds.Width),
                (int)Math.Round(bounds.Height));
            hint.SetCandidate(SafeCurrent(() => element.Current.Name), type);
        }
        catch (ElementNotAvailableException)
        {
            // If the element vanishes or the automation call fails, the candidate is cleared, so a
            // click at that moment completes with null.
            candidate = null;
        }
        catch (InvalidOperationException)
        {
            candidate = null;
        }
    }

    private nint MouseHook(int code, nint message, nint data)
    {
        // Negative hook codes must be passed on without processing.
        if (code >= 0)
        {
            var messageId = message.ToInt32();
            if (messageId == LeftButtonDown)
            {
                suppressLeft = true;
                // A nonzero return swallows the message, so the application under the cursor never
                // sees the click.
                return new nint(1);
            }

            if (messageId == LeftButtonUp && suppressLeft)
            {
                suppressLeft = false;
                // Completion is queued to the dispatcher and the hook returns at once; candidate
                // is read when the queued call runs, so it holds whatever the last refresh left.
                dispatcher.BeginInvoke(() => Complete(candidate is null ? null : Describe(candidate)));
                return new nint(1);
            }

            if (messageId == RightButtonDown)
            {
                suppressRight = true;
                return new nint(1);
            }

            if (messageId == RightButtonUp && suppressRight)
            {
                suppressRight = false;
                // A right click cancels the pick.
                dispatcher.BeginInvoke(() => Complete(null));
                return new nint(1);
            }
        }

        // All other messages are forwarded, including moves, the wheel, other buttons and unpaired
        // releases.
        return CallNextHookEx(hook, code, message, data);
    }

    private static SelectedElementInfo? Describe(AutomationElement element)
    {
        try
        {
            var properties = element.Current;
            var bounds = properties.BoundingRectangle;
            var parent = TreeWalker.ControlViewWalker.GetParent(element);
            // Builds a "Type: Name" label for the parent; an unnamed Pane gives "Pane: ", which
            // the trim reduces to "Pane".
            var parentDescription = parent is null
                ? string.Empty
                : $"{FriendlyControlType(SafeCurrent(() => parent.Current.ControlType))}: {SafeCurrent(() => parent.Current.Name)}".TrimEnd(' ', ':');
            var processName = string.Empty;
            try
            {
                using var process = Process.GetProcessById(properties.ProcessId);
                processName = process.ProcessName;
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when the process has already exited, so
                // the label falls back to the id.
                processName = $"PID {properties.ProcessId}";
            }

            return new SelectedElementInfo(
                properties.Name ?? string.Empty,
                FriendlyControlType(properties.ControlType),
                properties.AutomationId ?? string.Empty,
                properties.ClassName ?? string.Empty,
                properties.FrameworkId ?? string.Empty,
                processName,
                parentDescription,
                properties.HelpText ?? string.Empty,
                properties.IsEnabled,
                properties.IsOffscreen,
                new ScreenRectangle(
                    (int)Math.Round(bounds.X),
                    (int)Math.Round(bounds.Y),
                    Math.Max(1, (int)Math.Round(bounds.Width)),
                    Math.Max(1, (int)Math.Round(bounds.Height))));
        }
        catch (ElementNotAvailableException)
        {
            // The element disappeared while its properties were being read.
            return null;
        }
    }

    private void Complete(SelectedElementInfo? result)
    {
        // completion is taken and cleared first, so a repeated call, such as Dispose after a
        // finished pick, resolves nothing a second time.
        var finished = completion;
        completion = null;
        timer.Stop();
        candidate = null;
        highlight.Hide();
        hint.Hide();
        if (hook != nint.Zero)
        {
            UnhookWindowsHookEx(hook);
            hook = nint.Zero;
        }

        finished?.TrySetResult(result);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Complete(null);
        highlight.Close();
        hint.Close();
    }

    private static bool IsFinite(Rect rect) =>
        double.IsFinite(rect.X) && double.IsFinite(rect.Y) &&
        double.IsFinite(rect.Width) && double.IsFinite(rect.Height);

    /// <summary>
    /// Strips the prefix, so "ControlType.Button" becomes "Button"; a null type becomes "Custom".
    /// </summary>
    private static string FriendlyControlType(ControlType type) =>
        (type?.ProgrammaticName ?? "ControlType.Custom").Replace("ControlType.", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Returns default, which is null for strings, instead of throwing when the element has gone
    /// away.
    /// </summary>
    private static T SafeCurrent<T>(Func<T> reader)
    {
        try
        {
            return reader();
        }
        catch (ElementNotAvailableException)
        {
            return default!;
        }
    }

    /// <summary>
    /// Laid out as two 32-bit integers to match the Win32 POINT structure that GetCursorPos fills.
    /// </summary>
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    private delegate nint HookProcedure(int code, nint message, nint data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookType, HookProcedure callback, nint module, uint threadId);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string moduleName);
}
