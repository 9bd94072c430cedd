namespace VoiceInput.Core;

/// <summary>
/// Downloading broke for a reason a retry cannot fix; which one is <see cref="Reason"/>.
/// </summary>
public sealed class DownloadFailedException : Exception
{
    /// <summary>Why the download broke — matched on, not the message.</summary>
    public DownloadFailure Reason { get; init; }
}

/// <summary>
/// The downloaded file does not match its own checksum. Kept as its own type
/// because only this case merits a single fresh attempt.
/// </summary>
public sealed class DamagedFileException : IOException
{
    /// <summary>
    /// As an IOException this passes the Downloader filters that catch IOException, so other
    /// addresses and later attempts still run.
    /// </summary>
    public DamagedFileException() : base(
        "Файл скачался с ошибкой: контрольная сумма не совпала. Попробуйте ещё раз.")
    { }
}
