/*
 * Wraps a device code that has passed validation, meaning 8 to 128 visible ASCII characters.
 * TryCreate is the non-throwing path, and Create throws ArgumentException on the same failure.
 */
namespace VoiceInput.Core;

// 裝置代碼的強型別包裝。
public sealed class DeviceIdentity
{
    public const int MinLength = 8;
    public const int MaxLength = 128;

    public string Value { get; }

    private DeviceIdentity(string value) => Value = value;

    public static bool IsValid(string? hashed) =>
        hashed is not null
        && hashed.Length is >= MinLength and <= MaxLength
        // 僅允許可見 ASCII(0x21–0x7E);其餘回 false
        && hashed.All(c => c is >= '!' and <= '~');

    public static bool TryCreate(string? hashed, out DeviceIdentity? identity)
    {
        // The private constructor is reached only here, so every instance holds a valid value;
        // null, short or space-containing input yields null.
        identity = IsValid(hashed) ? new DeviceIdentity(hashed!) : null;
        return identity is not null;
    }

    public static DeviceIdentity Create(string hashed)
    {
        if (!TryCreate(hashed, out var id))
            throw new ArgumentException(
                $"裝置代碼長度必須 {MinLength}–{MaxLength} 且只含可見 ASCII 字元。", nameof(hashed));
        return id!;
    }

    public override string ToString() => Value;
}
