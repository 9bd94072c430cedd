/*
 * Marks the timing points of one upload attempt, ending with success, output length and error
 * category.
 */
namespace VoiceInput.Core;

/// <summary>單次上傳嘗試的計時點。</summary>
public interface IAttemptTiming
{
    void UploadStart();
    void UploadDone();
    void ResponseHeader(int httpCode);
    void ResponseDone();
    void Finish(bool ok, int outChars, string errCategory);
}
