/*
 * Stores named secrets as per-user DPAPI-encrypted files, one file per name, in a single
 * directory. Save encrypts through Run, writes a temporary file and moves it over the target; Load
 * reads the file and decrypts it through Run; Delete removes the file. Every public method
 * swallows exceptions, so failures show up as false, null or nothing.
 */
using System.Runtime.InteropServices;
using System.Text;
using VoiceInput.Core.Account;

namespace VoiceInput.Platform.Account;

/// <summary>秘密存储(契约层 ISecretStore)的 Windows 实现：DPAPI(CryptProtectData,用户域,
/// CurrentUser,附 entropy)加密后存盘。每个秘密一个独立文件(名字到路径的映射,可
/// Delete);文件不存——加载得到 null。</summary>
public sealed class DpapiSecretStore : ISecretStore
{
    private readonly string _dir;
    /// <summary>
    /// Protect and unprotect must get the same entropy, so changing it makes Load return null for
    /// existing files.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("voiceinput-win-secrets-v1");

    private struct DATA_BLOB { public int cbData; public nint pbData; }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref DATA_BLOB inp, string? desc, ref DATA_BLOB entropy,
        nint reserved, nint prompt, uint flags, out DATA_BLOB outp);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB inp, nint desc, ref DATA_BLOB entropy,
        nint reserved, nint prompt, uint flags, out DATA_BLOB outp);

    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint h);

    public DpapiSecretStore(string dir) { _dir = dir; }

    private string PathOf(string name)
    {
        // Only ASCII letters, digits, '-', '.' and '_' pass, so a name like "a/b" throws, and the
        // public callers report that as failure.
        foreach (var c in name)
            if (!(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_'))
                throw new ArgumentException("bad secret name");
        return Path.Combine(_dir, $"{name}.bin");
    }

    // CRYPTPROTECT_UI_FORBIDDEN(1):密钥场景绝不弹 UI

    private static byte[]? Run(bool protect, byte[] data)
    {
        // At least one byte is allocated so an empty secret still has a valid pointer, while
        // cbData stays 0.
        var inp = new DATA_BLOB { cbData = data.Length, pbData = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
        var ent = new DATA_BLOB { cbData = Entropy.Length, pbData = Marshal.AllocHGlobal(Entropy.Length) };
        try
        {
            Marshal.Copy(data, 0, inp.pbData, data.Length);
            Marshal.Copy(Entropy, 0, ent.pbData, Entropy.Length);
            bool ok = protect
                ? CryptProtectData(ref inp, null, ref ent, 0, 0, 1, out var outp)
                : CryptUnprotectData(ref inp, 0, ref ent, 0, 0, 1, out outp);
            if (!ok) return null;
            try
            {
                // DPAPI allocates the output buffer itself, so it is copied into a managed array
                // and then freed with LocalFree.
                var result = new byte[outp.cbData];
                Marshal.Copy(outp.pbData, result, 0, outp.cbData);
                return result;
            }
            finally { LocalFree(outp.pbData); }
        }
        finally { Marshal.FreeHGlobal(inp.pbData); Marshal.FreeHGlobal(ent.pbData); }
    }

    public bool Save(string name, byte[] data)
    {
        try
        {
            // Encrypting before touching the disk means a DPAPI failure leaves any existing file
            // untouched.
            var enc = Run(true, data);
            if (enc == null) return false;
            Directory.CreateDirectory(_dir);
            var path = PathOf(name);
            var tmp = path + ".tmp";                      // 原子换入:半写不出现
            File.WriteAllBytes(tmp, enc);
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    public byte[]? Load(string name)
    {
        try
        {
            var path = PathOf(name);
            // A missing file and a file that fails to decrypt both yield null.
            return File.Exists(path) ? Run(false, File.ReadAllBytes(path)) : null;
        }
        catch { return null; }
    }

    public void Delete(string name)
    {
        // Errors, including a rejected name, are ignored.
        try { File.Delete(PathOf(name)); } catch { }
    }
}
