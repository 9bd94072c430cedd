/*
 * Supplies the license notice for the bundled audio library as plain text. Full joins a fixed
 * header naming the library, its packages and the license type with the shared license body, and
 * callers get the whole notice as one string.
 */
namespace VoiceInput.Core.Ui;

/// <summary>隨程式發佈的開放原始碼套件授權（說明頁「開放原始碼授權」）。</summary>
public static class LicenseText
{
    /// <summary>
    /// The header passed to Full already ends with a blank line, so this body follows it directly
    /// with no extra separator.
    /// </summary>
    private const string Mit =
        "Permission is hereby granted, free of charge, to any person obtaining a copy of this software and associated documentation files (the \"Software\"), to deal in the Software without restriction, including without limitation the rights to use, copy, modify, merge, publish, distribute, sublicense, and/or sell copies of the Software, and to permit persons to whom the Software is furnished to do so, subject to the following conditions:\n\n" +
        "The above copyright notice and this permission notice shall be included in all copies or substantial portions of the Software.\n\n" +
        "THE SOFTWARE IS PROVIDED \"AS IS\", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO THE WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT. IN NO EVENT SHALL THE AUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER LIABILITY, WHETHER IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING FROM, OUT OF OR IN CONNECTION WITH THE SOFTWARE OR THE USE OR OTHER DEALINGS IN THE SOFTWARE.";

    /// <summary>全文（純文字）。</summary>
    public static string Full() =>
        "NAudio (NAudio.Core, NAudio.Wasapi, NAudio.WinMM) 2.2.1\nhttps://github.com/naudio/NAudio\nMIT License\n\nCopyright (c) Mark Heath\n\n" + Mit;
}
