/*
 * Classifies the currently focused control as a FocusKind on each call.
 */
using VoiceInput.Core.Delivery;

namespace VoiceInput.Platform.Delivery;

/// <summary>当前焦点控件分类探针。</summary>
public interface IFocusProbe
{
    FocusKind Probe();
}
