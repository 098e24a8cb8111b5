using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;

namespace Ixveren.Mcp.Desktop;

/// <summary>A point-in-time description of one window, including screen rect and process ownership.</summary>
public sealed record WindowSnapshot(
    IntPtr Handle,
    string Title,
    Rectangle Rect,
    int ProcessId,
    string? ProcessName,
    bool IsMinimized)
{
    /// <summary>The handle as at least 8 hex digits, prefixed with 0x.</summary>
    public string HandleHex => "0x" + Handle.ToInt64().ToString("X8");

    /// <summary>Human-readable block for tool output: title, handle, geometry and owning process.</summary>
    public string Describe()
    {
        string processName = ProcessName ?? "(unknown)";
        // Each field sits on its own line as key=value so tool output stays readable and easy to
        // scan.
        return string.Join(Environment.NewLine, new[]
        {
            $"title=\"{Title}\"",
            $"handle={HandleHex} ({Handle.ToInt64()})",
            $"rect=x={Rect.X}, y={Rect.Y}, w={Rect.Width}, h={Rect.Height}",
            $"processId={ProcessId}",
            $"process={processName}",
            $"minimized={IsMinimized}",
        });
    }
}

/// <summary>The outcome of asking the shell to raise a window, including the honest parts.</summary>
public sealed record ActivationOutcome(
    WindowSnapshot Window,
    int MatchCount,
    bool Activated);

/// <summary>Window-level queries against the Windows desktop.</summary>
public static class WindowInfo
{
    /// <summary>
    /// The foreground window handle, or <c>IntPtr.Zero</c> if there is none.
    /// </summary>
    public static IntPtr TryGetForegroundHandle()
    {
        try
        {
            return NativeMethods.GetForegroundWindow();
        }
        catch (EntryPointNotFoundException)
        {
            // user32.dll without GetForegroundWindow is not a supported system,
            // but failing the whole call would cost more than reporting "unknown".
            return IntPtr.Zero;
        }
    }

    /// <summary>The foreground window, or <c>null</c> if the OS has none (locked desktop, no session).</summary>
    public static WindowSnapshot? GetForegroundOrNull()
    {
        IntPtr handle = NativeMethods.GetForegroundWindow();
        return handle == IntPtr.Zero ? null : Snapshot(handle);
    }

    /// <summary>The foreground window, throwing when there genuinely is none.</summary>
    /// <remarks>
    /// This is the right overload for tools where "no foreground window" is a
    /// user-facing failure to explain, rather than a state to carry on with.
    /// </remarks>
    public static WindowSnapshot GetForegroundOrThrow()
    {
        WindowSnapshot? window = GetForegroundOrNull();
        if (window == null)
            throw new InvalidOperationException(
                "There is no foreground window. The desktop may be locked or the session disconnected.");
        return window;
    }

    /// <summary>
    /// The window's text via <c>GetWindowTextW</c>, or <c>""</c> when it has none.
    /// Callers that need a fuzzy lookup should prefer <see cref="FindVisibleByPartialTitle"/>,
    /// which never has to be handed an exact title.
    /// </summary>
    public static string GetTitle(IntPtr hwnd)
    {
        int length = NativeMethods.GetWindowTextLengthW(hwnd);
        if (length <= 0) return string.Empty;

        // The length from GetWindowTextLengthW excludes the terminator, so one extra character is
        // reserved. The text can still change between the two calls, which is why only the copied
        // count is used.
        var buffer = new StringBuilder(length + 1);
        int copied = NativeMethods.GetWindowTextW(hwnd, buffer, buffer.Capacity);
        // The result is trimmed, so an exact-title comparison against it ignores leading and
        // trailing whitespace.
        return copied > 0 ? buffer.ToString(0, copied).Trim() : string.Empty;
    }

    /// <summary>A full <see cref="WindowSnapshot"/> of one handle, with rect and owning process resolved.</summary>
    public static WindowSnapshot Snapshot(IntPtr hwnd)
    {
        string title = GetTitle(hwnd);

        var rect = Rectangle.Empty;
        // If GetWindowRect fails, for example on a handle that has since been destroyed, the
        // snapshot carries Rectangle.Empty rather than throwing.
        if (NativeMethods.GetWindowRect(hwnd, out NativeMethods.RECT r))
            rect = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);

        // A pid of 0 means the window could not be resolved, and the process lookup is skipped.
        NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        string? processName = null;
        if (pid != 0)
        {
            // Can throw ArgumentException when the process has already exited
            // between EnumWindows and GetProcessById; treat it as "unknown".
            try
            {
                using Process process = Process.GetProcessById((int)pid);
                processName = process.ProcessName;
            }
            catch
            {
                // Leave processName null; the rest of the snapshot is still useful.
            }
        }

        return new WindowSnapshot(
            Handle: hwnd,
            Title: title,
            Rect: rect,
            ProcessId: (int)pid,
            ProcessName: processName,
            IsMinimized: NativeMethods.IsIconic(hwnd));
    }

    /// <summary>
    /// Every visible top-level window whose title contains the fragment,
    /// case-insensitively, in Z-order. Empty titles are skipped.
    /// </summary>
    public static IReadOnlyList<WindowSnapshot> FindVisibleByPartialTitle(string partialTitle)
    {
        if (string.IsNullOrWhiteSpace(partialTitle))
            throw new ArgumentException("A non-empty partial window title is required.", nameof(partialTitle));

        var matches = new List<WindowSnapshot>();

        // The callback returns true in every case, so enumeration always runs over every top-level
        // window. Matches are collected in the order EnumWindows delivers them.
        NativeMethods.EnumWindows(delegate(IntPtr hwnd, IntPtr _)
        {
            // EnumWindows includes windows the user never sees, which would both
            // pollute the match list and let activate raise the wrong one.
            if (!NativeMethods.IsWindowVisible(hwnd))
                return true;

            string title = GetTitle(hwnd);
            // Windows with no title are skipped, because every fragment would otherwise have to be
            // tested against an empty string.
            if (title.Length > 0 &&
                title.Contains(partialTitle, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(Snapshot(hwnd));
            }

            return true;
        }, IntPtr.Zero);

        return matches;
    }

    /// <summary>
    /// Raises the best visible match for <paramref name="partialTitle"/> and reports whether it worked.
    /// "Best" means an exact title match if one exists, else the first fuzzy match in Z-order.
    /// </summary>
    /// <remarks>
    /// Foreground activation is not guaranteeable: Windows refuses
    /// <c>SetForegroundWindow</c> calls from processes that are not already
    /// foreground. Attaching to the input of the thread that currently owns the
    /// foreground makes Windows treat the request as if it came from that thread.
    ///
    /// <para>
    /// <see cref="ActivationOutcome.Activated"/> is the verified outcome, not the intent: it is
    /// read back from the actual foreground window rather than echoed from the request.
    /// </para>
    /// </remarks>
    public static ActivationOutcome ActivateByTitle(string partialTitle)
    {
        const int SwShow = 5;
        const int SwRestore = 9;

        IReadOnlyList<WindowSnapshot> matches = FindVisibleByPartialTitle(partialTitle);
        if (matches.Count == 0)
            throw new InvalidOperationException(
                $"No visible top-level window title contains \"{partialTitle}\". Use the active_window tool without 'activate' to see the current window, and check the exact title with your taskbar.");

        // Prefer an exact title match; fall back to first fuzzy match.
        WindowSnapshot target = matches
            .FirstOrDefault(m => string.Equals(m.Title, partialTitle, StringComparison.OrdinalIgnoreCase))
            ?? matches[0];

        // A minimized window has to be restored; ShowWindow(SW_RESTORE)
        // is the documented way to un-minimize a window.
        if (NativeMethods.IsIconic(target.Handle))
            NativeMethods.ShowWindow(target.Handle, SwRestore);

        IntPtr currentForeground = NativeMethods.GetForegroundWindow();
        // With no foreground window there is no input queue to attach to, and thread 0 disables
        // the attach below.
        uint currentThread = currentForeground == IntPtr.Zero
            ? 0
            : NativeMethods.GetWindowThreadProcessId(currentForeground, out _);
        uint targetThread = NativeMethods.GetWindowThreadProcessId(target.Handle, out _);
        uint callingThread = NativeMethods.GetCurrentThreadId();

        bool attached = false;
        bool activated;
        try
        {
            // This thread is attached to the foreground thread's input, so the request below counts
            // as that thread's. Attaching is skipped when the target already owns the foreground.
            if (currentThread != 0 && currentThread != targetThread)
                attached = NativeMethods.AttachThreadInput(callingThread, currentThread, true);

            // ShowWindow is called again here even when the window was not minimized, so the
            // window is shown in its current state (a maximized one stays maximized) before it is raised.
            NativeMethods.ShowWindow(target.Handle, SwShow);
            NativeMethods.BringWindowToTop(target.Handle);
            NativeMethods.SetForegroundWindow(target.Handle);

            // SetForegroundWindow's success return is not trustworthy by itself,
            // so re-read the actual foreground after the OS has had a chance to
            // complete the request.
            System.Threading.Thread.Sleep(180);
            activated = NativeMethods.GetForegroundWindow() == target.Handle;
        }
        finally
        {
            // The detach happens only if the attach succeeded, so the input state of two unrelated
            // threads is never left linked.
            if (attached)
                NativeMethods.AttachThreadInput(callingThread, currentThread, false);
        }

        // The snapshot is retaken after activation, so rect and minimized state reflect the window
        // after it was restored rather than the stale match.
        return new ActivationOutcome(Snapshot(target.Handle), matches.Count, activated);
    }
}
