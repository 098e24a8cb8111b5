using System;
using System.Runtime.InteropServices;

namespace Ixveren.Mcp.Desktop;

/// <summary>Real mouse and keyboard input, sent through SendInput to whatever is under it.</summary>
public static class Input
{
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;

    /// <summary>The MOUSEEVENTF down and up flags of a button: "left", "right" or "middle".</summary>
    /// <exception cref="ArgumentException">Any other button name.</exception>
    public static (uint Down, uint Up) ButtonFlags(string button) => button switch
    {
        "left" => (0x0002, 0x0004),
        "right" => (0x0008, 0x0010),
        "middle" => (0x0020, 0x0040),
        _ => throw new ArgumentException($"Unknown button \"{button}\"; use \"left\", \"right\" or \"middle\".", nameof(button)),
    };

    /// <summary>
    /// Moves the cursor to the desktop point and clicks there, twice for a double click. Returns
    /// whether Windows took every event; it refuses input to a more privileged window.
    /// </summary>
    public static bool Click(int x, int y, (uint Down, uint Up) flags, bool doubleClick)
    {
        if (!NativeMethods.SetCursorPos(x, y))
            return false;

        int clicks = doubleClick ? 2 : 1;
        var inputs = new NativeMethods.INPUT[clicks * 2];
        for (int i = 0; i < inputs.Length; i++)
        {
            inputs[i].Type = InputMouse;
            inputs[i].Data.Mouse.Flags = i % 2 == 0 ? flags.Down : flags.Up;
        }

        return Send(inputs);
    }

    /// <summary>
    /// Types the text into the foreground window as Unicode key events, a press and a release for
    /// each UTF-16 unit. Returns whether Windows took every event.
    /// </summary>
    public static bool TypeText(string text)
    {
        var inputs = new NativeMethods.INPUT[text.Length * 2];
        for (int i = 0; i < inputs.Length; i++)
        {
            inputs[i].Type = InputKeyboard;
            inputs[i].Data.Keyboard.Scan = text[i / 2];
            inputs[i].Data.Keyboard.Flags = KeyEventUnicode | (i % 2 == 0 ? 0 : KeyEventKeyUp);
        }

        return Send(inputs);
    }

    private static bool Send(NativeMethods.INPUT[] inputs) =>
        NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.INPUT>()) == inputs.Length;
}
