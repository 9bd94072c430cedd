namespace VoiceInput.Core.Hotkey;

/// <summary>從原始輸入抽離的事件（不綁 Win32；ScancodeToVk 也由平台層解完才塞進來）</summary>
public readonly record struct RawInput(RawKind Kind, int Vk, bool Injected, long TMs, long Extra = 0);

/// <summary>
/// 自己送出的合成鍵盤事件要認得出來，不然會被當成使用者的 Ctrl。
/// IsOwn 只認 injected 且帶正確標記值的事件，不能只看 injected：
/// Mouse Without Borders 轉送的真人輸入也是 injected，但沒有這個標記。
/// </summary>
public static class SyntheticInput
{
    /// <summary>
    /// Written as the extra-info value on injected events so they can be recognised here.
    /// </summary>
    public const long Marker = 0x56494E50;
    public static bool IsOwn(bool injected, long extra) => injected && extra == Marker;
}

/// <summary>熱鍵判定結果；GapMs 是兩次放開 Ctrl 的間隔</summary>
public readonly record struct HotkeyOutput(HotkeyKind Kind, long GapMs = 0)
{
    public static readonly HotkeyOutput None = new(HotkeyKind.None);
}
