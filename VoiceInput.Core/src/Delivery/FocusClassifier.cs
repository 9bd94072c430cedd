using System.Collections.Generic;

namespace VoiceInput.Core.Delivery;

/// <summary>
/// Pure classification of a control's raw facts. The platform layer gathers
/// ControlType + IsPassword + value probes; this decides — and stays testable
/// without an AutomationElement (design 6.2: "independently testable without UIA").
/// </summary>
public static class FocusClassifier
{
    // Control types that are clearly not a writable text entry. Listed positively
    // because everything *not* listed here (Edit/Document/ComboBox/…) goes through
    // the value probes instead.
    private static readonly HashSet<string> ClearlyNotEditable = new(StringComparer.Ordinal)
    {
        "ControlType.Button", "ControlType.CheckBox", "ControlType.RadioButton",
        "ControlType.MenuItem", "ControlType.Menu", "ControlType.MenuBar",
        "ControlType.TabItem", "ControlType.Tab", "ControlType.ListItem",
        "ControlType.TreeItem", "ControlType.Hyperlink", "ControlType.Image",
        "ControlType.ScrollBar", "ControlType.Slider", "ControlType.ProgressBar",
        "ControlType.TitleBar", "ControlType.ToolBar", "ControlType.Header",
        "ControlType.HeaderItem", "ControlType.SplitButton", "ControlType.Table",
        "ControlType.Spinner", "ControlType.Thumb", "ControlType.StatusBar",
    };

    public static FocusKind Classify(
        string? controlType,
        bool isPassword,
        bool hasValuePattern,
        bool valueWritable,
        bool hasTextPattern)
    {
        // Checked first so a password field can never be classed Editable, even if its value is
        // writable.
        if (isPassword) return FocusKind.Password;

        // A known non-text type wins over the probes, so a button reporting a writable value still
        // reads as NotEditable.
        if (controlType is not null && ClearlyNotEditable.Contains(controlType))
            return FocusKind.NotEditable;

        // From here on the type is unlisted or null; a writable value pattern is enough to paste.
        if (valueWritable) return FocusKind.Editable;

        switch (controlType)
        {
            // An Edit with no value pattern at all is still taken as editable, unlike one whose
            // pattern is read-only.
            case "ControlType.Edit":
                // An Edit whose value pattern is present but not writable is read-only.
                return hasValuePattern ? FocusKind.NotEditable : FocusKind.Editable;
            // Document, ComboBox and any other unlisted or null type cannot be decided without a
            // writable value, so they stay Unknown.
            case "ControlType.Document":
                return FocusKind.Unknown;
            case "ControlType.ComboBox":
                return FocusKind.Unknown;
            default:
                return FocusKind.Unknown;
        }
    }
}
