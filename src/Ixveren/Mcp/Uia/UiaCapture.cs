using System.Runtime.InteropServices;
using System.Text.Json;
using Ixveren.Mcp.Desktop;

namespace Ixveren.Mcp.Uia;

/// <summary>
/// Takes the UI Automation snapshot written beside a click: the element at the click point, a
/// bounded walk of the foreground window's control view, and its interactive elements.
/// </summary>
/// <remarks>
/// Where UI Automation cannot be created or fails, the result is
/// <see cref="UiaCaptureResult.Unavailable"/> with the click point, the foreground window and the
/// capture time still filled, so the action it belongs to goes on.
/// </remarks>
public static class UiaCapture
{
    private const int MaxDepth = 8;
    private const int MaxNodes = 500;

    private const int BoundingRectanglePropertyId = 30001;
    private const int ControlTypePropertyId = 30003;
    private const int NamePropertyId = 30005;
    private const int IsEnabledPropertyId = 30010;
    private const int AutomationIdPropertyId = 30011;
    private const int ClassNamePropertyId = 30012;
    private const int ValueValuePropertyId = 30045;

    /// <summary>The patterns that make an enabled element interactive, by their availability property.</summary>
    private static readonly (int PropertyId, string Name)[] InteractivePatterns =
    [
        (30031, "Invoke"),
        (30041, "Toggle"),
        (30043, "Value"),
        (30036, "SelectionItem"),
        (30028, "ExpandCollapse"),
    ];

    /// <summary>Control type names by id, from UIA_ButtonControlTypeId (50000) on.</summary>
    private static readonly string[] ControlTypeNames =
    (
        "Button Calendar CheckBox ComboBox Edit Hyperlink Image ListItem List Menu MenuBar MenuItem " +
        "ProgressBar RadioButton ScrollBar Slider Spinner StatusBar Tab TabItem Text ToolBar ToolTip Tree " +
        "TreeItem Custom Group Thumb DataGrid DataItem Document SplitButton Window Pane Header HeaderItem " +
        "Table TitleBar Separator SemanticZoom AppBar"
    ).Split(' ');

    private static readonly Guid CuiAutomationClsid = new("FF48DBA4-60EF-4201-AA87-54103EEF594E");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>Snapshots the desktop for a click at the desktop point (x, y).</summary>
    public static UiaCaptureResult Capture(int x, int y)
    {
        WindowSnapshot? foreground = WindowInfo.GetForegroundOrNull();
        UiaCaptureResult result;
        try
        {
            var automation = (IUIAutomation)Activator.CreateInstance(
                Type.GetTypeFromCLSID(CuiAutomationClsid, throwOnError: true)!)!;
            uint dpi = DisplayInfo.GetWindowDpi(foreground?.Handle ?? IntPtr.Zero);
            var interactive = new List<UiaNode>();
            int remaining = MaxNodes;
            result = new UiaCaptureResult
            {
                UiaAvailable = true,
                Dpi = (int)dpi,
                Scale = Math.Round(DisplayInfo.ToScale(dpi), 4),
                ElementFromPoint = ToNode(automation.ElementFromPoint(new NativePoint { X = x, Y = y })),
                UiTree = foreground is null
                    ? null
                    : Walk(automation.ControlViewWalker, automation.ElementFromHandle(foreground.Handle), 0,
                        ref remaining, interactive),
                InteractiveElements = interactive,
            };
        }
        catch (Exception e)
        {
            result = UiaCaptureResult.Unavailable(e.Message);
        }

        result.ClickPoint = new UiaPoint { X = x, Y = y };
        if (foreground is not null)
        {
            result.ForegroundWindow = new UiaWindowSnapshot
            {
                Title = foreground.Title,
                ClassName = result.UiTree?.ClassName,
                ProcessId = foreground.ProcessId,
                ProcessName = foreground.ProcessName,
                Bounds = new UiaBounds
                {
                    X = foreground.Rect.X,
                    Y = foreground.Rect.Y,
                    Width = foreground.Rect.Width,
                    Height = foreground.Rect.Height,
                },
            };
        }

        result.CaptureTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return result;
    }

    /// <summary>Writes the snapshot as the uia_XXXX_N.json file, with camelCase names.</summary>
    public static void Save(UiaCaptureResult result, string path)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(result, JsonOptions));
    }

    /// <summary>
    /// The element with its children, depth first, until <see cref="MaxDepth"/> levels or
    /// <see cref="MaxNodes"/> elements in all are reached.
    /// </summary>
    private static UiaNode Walk(
        IUIAutomationTreeWalker walker, IUIAutomationElement element, int depth, ref int remaining,
        List<UiaNode> interactive)
    {
        remaining--;
        UiaNode node = ToNode(element);
        if (node.IsEnabled && node.Patterns.Count > 0)
        {
            // A copy without children, so the list does not repeat the tree; it is taken from the
            // node rather than read again across the process boundary.
            interactive.Add(new UiaNode
            {
                Name = node.Name,
                ControlType = node.ControlType,
                AutomationId = node.AutomationId,
                ClassName = node.ClassName,
                IsEnabled = node.IsEnabled,
                Bounds = node.Bounds,
                Patterns = node.Patterns,
                Value = node.Value,
            });
        }

        if (depth < MaxDepth)
        {
            node.Children = new List<UiaNode>();
            IUIAutomationElement? child = walker.GetFirstChildElement(element);
            while (child is not null && remaining > 0)
            {
                node.Children.Add(Walk(walker, child, depth + 1, ref remaining, interactive));
                child = walker.GetNextSiblingElement(child);
            }
        }

        return node;
    }

    private static UiaNode ToNode(IUIAutomationElement element)
    {
        var node = new UiaNode
        {
            Name = element.GetCurrentPropertyValue(NamePropertyId) as string,
            ControlType = element.GetCurrentPropertyValue(ControlTypePropertyId) is int id
                ? (id - 50000 is var index && index >= 0 && index < ControlTypeNames.Length
                    ? ControlTypeNames[index]
                    : id.ToString())
                : null,
            AutomationId = element.GetCurrentPropertyValue(AutomationIdPropertyId) as string,
            ClassName = element.GetCurrentPropertyValue(ClassNamePropertyId) as string,
            IsEnabled = element.GetCurrentPropertyValue(IsEnabledPropertyId) is true,
            Patterns = InteractivePatterns
                .Where(pattern => element.GetCurrentPropertyValue(pattern.PropertyId) is true)
                .Select(pattern => pattern.Name)
                .ToList(),
        };

        // The bounding rectangle arrives as left, top, width, height in physical pixels.
        if (element.GetCurrentPropertyValue(BoundingRectanglePropertyId) is double[] { Length: 4 } rect)
        {
            node.Bounds = new UiaBounds
            {
                X = (int)rect[0],
                Y = (int)rect[1],
                Width = (int)rect[2],
                Height = (int)rect[3],
            };
        }

        if (node.Patterns.Contains("Value"))
        {
            node.Value = element.GetCurrentPropertyValue(ValueValuePropertyId) as string;
        }

        return node;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    // Only the slots this class calls are typed; the others hold their place in the vtable.

    [ComImport, Guid("30CBE57D-D9D0-452A-AB13-7AC5AC4825EE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomation
    {
        void CompareElements();
        void CompareRuntimeIds();
        void GetRootElement();
        IUIAutomationElement ElementFromHandle(IntPtr hwnd);
        IUIAutomationElement ElementFromPoint(NativePoint pt);
        void GetFocusedElement();
        void GetRootElementBuildCache();
        void ElementFromHandleBuildCache();
        void ElementFromPointBuildCache();
        void GetFocusedElementBuildCache();
        void CreateTreeWalker();
        IUIAutomationTreeWalker ControlViewWalker { get; }
    }

    [ComImport, Guid("D22108AA-8AC5-49A5-837B-37BBB3D7591E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationElement
    {
        void SetFocus();
        void GetRuntimeId();
        void FindFirst();
        void FindAll();
        void FindFirstBuildCache();
        void FindAllBuildCache();
        void BuildUpdatedCache();
        [return: MarshalAs(UnmanagedType.Struct)]
        object? GetCurrentPropertyValue(int propertyId);
    }

    [ComImport, Guid("4042C624-389C-4AFC-A630-9DF854A541FC"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationTreeWalker
    {
        void GetParentElement();
        IUIAutomationElement? GetFirstChildElement(IUIAutomationElement element);
        void GetLastChildElement();
        IUIAutomationElement? GetNextSiblingElement(IUIAutomationElement element);
    }
}
