/*
 * Stores secrets as raw bytes by name. Load returns null when the entry is missing or the read
 * fails.
 */
namespace VoiceInput.Core.Account;

/// <summary>依名稱存取機密資料。</summary>
public interface ISecretStore
{
    bool Save(string name, byte[] data);
    byte[]? Load(string name);   // 失敗/不存在 → null
    void Delete(string name);
}
