/*
 * A fixed list set at type initialization that signature checks read.
 */
namespace VoiceInput.Core.Update;

/// <summary>驗證更新清單簽章的公鑰（base64）。發行者的金鑰不在原始碼樹中：清單為空，任何簽章都不會通過。</summary>
public static class UpdatePublicKeys
{
    public static readonly IReadOnlyList<string> All = [];
}
