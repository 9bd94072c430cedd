/*
 * Reads properties of the focused UI element through UI Automation COM interfaces declared here by
 * hand, and packs them into a FocusFieldInfo. Probe passes those facts to FocusClassifier to get a
 * FocusKind, while the IFocusFieldProbe implementation returns the raw facts. One automation
 * object is created on first use and shared by later calls. Any failure along the way gives the
 * all-empty result.
 */
using System;
using System.Runtime.InteropServices;
using VoiceInput.Core.Delivery;
using VoiceInput.Core.Dictation;

namespace VoiceInput.Platform.Delivery;

/// <summary>
/// UI Automation（COM，UIAutomationCore）探焦點控件：只收集原始事實，分類交給 Core 的 FocusClassifier。
/// TextInserter 用 IFocusProbe，MultilineDetector 用 IFocusFieldProbe。
/// </summary>
public sealed class UiaFocusProbe : IFocusProbe, IFocusFieldProbe
{
    /// <summary>
    /// UI Automation property IDs passed to GetCurrentPropertyValue.
    /// </summary>
    private const int ControlTypeId = 30003, IsPasswordId = 30019, NativeWindowHandleId = 30020,
        IsTextPatternAvailableId = 30040, IsValuePatternAvailableId = 30043, ValueIsReadOnlyId = 30046,
        AriaPropertiesId = 30102;
    /// <summary>
    /// GWL_STYLE selects a window's style bits, and ES_MULTILINE is the Win32 edit-control style
    /// bit that allows several lines.
    /// </summary>
    private const int GWL_STYLE = -16;
    private const long ES_MULTILINE = 0x0004;

    // UIA_ButtonControlTypeId (50000) 起依序；名稱同 ControlType.ProgrammaticName。
    private static readonly string[] ControlTypes =
    {
        "Button", "Calendar", "CheckBox", "ComboBox", "Edit", "Hyperlink", "Image", "ListItem", "List",
        "Menu", "MenuBar", "MenuItem", "ProgressBar", "RadioButton", "ScrollBar", "Slider", "Spinner",
        "StatusBar", "Tab", "TabItem", "Text", "ToolBar", "ToolTip", "Tree", "TreeItem", "Custom", "Group",
        "Thumb", "DataGrid", "DataItem", "Document", "SplitButton", "Window", "Pane", "Header", "HeaderItem",
        "Table", "TitleBar", "Separator", "SemanticZoom", "AppBar",
    };

    /// <summary>
    /// COM calls methods by vtable slot, so the placeholders must stay in this order; removing one
    /// shifts GetFocusedElement onto the wrong entry.
    /// </summary>
    [ComImport, Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomation
    {
        void CompareElements(); void CompareRuntimeIds(); void GetRootElement();   // 只占 vtable 位置
        void ElementFromHandle(); void ElementFromPoint();
        IUIAutomationElement GetFocusedElement();
    }

    [ComImport, Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationElement
    {
        void SetFocus(); void GetRuntimeId(); void FindFirst(); void FindAll();      // 只占 vtable 位置
        void FindFirstBuildCache(); void FindAllBuildCache(); void BuildUpdatedCache();
        /// <summary>
        /// Callers test the boxed type, so a value of any other type counts as absent.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Struct)] object? GetCurrentPropertyValue(int propertyId);
    }

    /// <summary>
    /// Class ID of the UI Automation object that the lazy field creates.
    /// </summary>
    private static readonly Guid CUIAutomation = new("ff48dba4-60ef-4201-aa87-54103eef594e");
    // 第一次探測時才建（在背景執行緒上），之後共用。
    private readonly Lazy<IUIAutomation> _uia = new(() =>
        (IUIAutomation)Activator.CreateInstance(Type.GetTypeFromCLSID(CUIAutomation, true)!)!);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hwnd, int index);

    public FocusKind Probe()
    {
        var f = ProbeField();
        return FocusClassifier.Classify(f.ControlType, f.IsPassword, f.HasValuePattern, f.ValueWritable, f.HasTextPattern);
    }

    /// <summary>
    /// Explicit so both Probe methods can coexist: IFocusProbe.Probe returns a kind, this one
    /// returns the raw fields.
    /// </summary>
    FocusFieldInfo IFocusFieldProbe.Probe() => ProbeField();

    /// <summary>探不到（沒有焦點、元素消失、COM 錯誤）時全部為空，分類結果是 Unknown。</summary>
    public FocusFieldInfo ProbeField()
    {
        IUIAutomationElement? e = null;
        try
        {
            // Lazy<T> keeps an exception thrown by its factory, so if creating the object fails
            // once, every later probe also returns Empty.
            e = _uia.Value.GetFocusedElement();
            if (e is null) return Empty;
            // A missing or non-int control type reads as 0, which maps to no type name.
            var id = e.GetCurrentPropertyValue(ControlTypeId) as int? ?? 0;
            // For example, 50004 maps to index 4, giving ControlType.Edit; IDs below 50000 or past
            // the table end give null.
            var type = id >= 50000 && id - 50000 < ControlTypes.Length ? "ControlType." + ControlTypes[id - 50000] : null;
            var hasValue = e.GetCurrentPropertyValue(IsValuePatternAvailableId) is true;
            // ReadOnly is read only when the value pattern exists and must be exactly false; a
            // missing value counts as not writable.
            var writable = hasValue && e.GetCurrentPropertyValue(ValueIsReadOnlyId) is false;
            return new FocusFieldInfo(type, e.GetCurrentPropertyValue(IsPasswordId) is true, hasValue, writable,
                e.GetCurrentPropertyValue(IsTextPatternAvailableId) is true, IsMultiline(e, type));
        }
        catch (Exception) { return Empty; }
        finally { if (e is not null) Marshal.ReleaseComObject(e); }
    }

    /// <summary>
    /// Returned when there is no focused element and from every caught failure.
    /// </summary>
    private static readonly FocusFieldInfo Empty = new(null, false, false, false, false, false);

    // 多行：Document、帶 ES_MULTILINE 的 Win32 Edit、或 Chromium 報的 aria multiline。
    private static bool IsMultiline(IUIAutomationElement e, string? type)
    {
        if (type == "ControlType.Document") return true;
        // The window-handle property is non-zero only for elements backed by a real Win32 window,
        // whose style bits are then tested.
        if (type == "ControlType.Edit" && e.GetCurrentPropertyValue(NativeWindowHandleId) is int hwnd && hwnd != 0
            && (GetWindowLongPtr(hwnd, GWL_STYLE) & ES_MULTILINE) != 0)
            return true;
        // Other cases fall back to searching the ARIA property string, ignoring case.
        return e.GetCurrentPropertyValue(AriaPropertiesId) is string aria
            && aria.Contains("multiline=true", StringComparison.OrdinalIgnoreCase);
    }
}
