using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

namespace VoiceInput.Core;

/// <summary>
/// Скачивание модели: полностью, с сохранением того, что уже есть, и с проверкой контрольной суммы.
/// </summary>
public static class Downloader
{
    /// <summary>
    /// Для каждого из адресов по очереди.
    /// </summary>
    public static async Task DownloadAsync(
        HttpClient http, IReadOnlyList<Uri> sources, string destination,
        long expectedSize, string expectedSha256,
        IProgress<long>? progress = null, CancellationToken cancel = default)
    {
        var errors = new List<Exception>();

        foreach (var url in sources)
        {
            try
            {
                await DownloadAsync(
                    http, url, destination, expectedSize, expectedSha256, progress, cancel);
                return;
            }

            // Только «этот адрес не дался»: другой ещё может.
            // Если вышло место — не дастся ни один.
            catch (Exception error) when (error is HttpRequestException or TimeoutException or IOException)
            {
                errors.Add(error);
            }
        }

        // An empty list gives InvalidOperationException, which no retry filter catches.
        if (errors.Count == 0)
            throw new InvalidOperationException("Нет адресов для скачивания.");

        // Only the last address's error is thrown; earlier ones are dropped.
        throw errors[^1];
    }

    /// <summary>
    /// В <c>destination.part</c>, а в <paramref name="destination"/> — только то, что
    /// скачалось до конца и сошлось с <paramref name="expectedSha256"/>. Недокачанное
    /// в прошлый раз продолжается с того же места.
    /// </summary>
    /// <param name="expectedSize">0 — размер не известен.</param>
    /// <param name="expectedSha256">null — файл переносится без проверки, намеренно.</param>
    public static async Task DownloadAsync(
        HttpClient http, Uri url, string destination,
        long expectedSize, string? expectedSha256,
        IProgress<long>? progress = null, CancellationToken cancel = default)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(destination));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        var partial = destination + ".part";
        long resumedFrom = File.Exists(partial) ? new FileInfo(partial).Length : 0;

        // An unknown size (0) always sends a request, while a part file already at full size skips
        // the network and goes straight to verification.
        if (expectedSize <= 0 || resumedFrom < expectedSize)
        {
            // Нет куда скачивать — это не замеченный сбой передачи: повтор от этого не вылечится.
            if (!EnoughSpace(destination, expectedSize))
                throw new DownloadFailedException { Reason = DownloadFailure.NoSpace };

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (resumedFrom > 0) request.Headers.Range = new RangeHeaderValue(resumedFrom, null);

            using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            stall.CancelAfter(StallTimeout);

            try
            {
                using var response = await http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, stall.Token);
                // Размер не известен, а часть уже целая (продолжать нечего): проверить её как файл
                // этого размера, без сети.
                if (expectedSize <= 0 && resumedFrom > 0
                    && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    await DownloadAsync(http, url, destination, resumedFrom, expectedSha256, progress, cancel);
                    return;
                }
                response.EnsureSuccessStatusCode();

                // Сервер не умеет продолжать — начинаем сначала.
                if (response.StatusCode != HttpStatusCode.PartialContent) resumedFrom = 0;

                await using var body = await response.Content.ReadAsStreamAsync(stall.Token);
                // The file is appended to only after a 206; a full 200 body overwrites the old
                // part file.
                await using var file = new FileStream(
                    partial, resumedFrom > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, 81920, useAsync: true);

                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, stall.Token)) > 0)
                {
                    // Only the caller's token applies to the write and the stall timer is paused
                    // meanwhile, so a slow disk is not taken for a stalled server.
                    stall.CancelAfter(Timeout.InfiniteTimeSpan);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancel);
                    // This reports the whole file length, resumed bytes included: 400 already on
                    // disk plus 100 just read gives 500.
                    progress?.Report(file.Position);
                    // Restarting the timer after each chunk limits the gap between chunks, not the
                    // length of the whole download.
                    stall.CancelAfter(StallTimeout);
                }
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                // The caller did not cancel, so this was the timeout; as a TimeoutException it is
                // retried by both loops.
                throw Stalled();
            }
            catch (IOException error) when (IsDiskFull(error))
            {
                // Диск перестал принимать данные посреди передачи — сюда больше не придти.
                throw new DownloadFailedException { Reason = DownloadFailure.NoSpace };
            }
        }

        if (expectedSha256 is not null)
        {
            string actual;
            await using (var check = File.OpenRead(partial))
                actual = Convert.ToHexString(await SHA256.HashDataAsync(check, cancel));

            if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                // With the part file deleted, any later attempt starts from zero.
                File.Delete(partial);

                // Испорчено могло быть то, что лежало с прошлого раза: один раз — с нуля.
                if (resumedFrom > 0)
                {
                    Log.Warn($"{destination}: file failed verification; discarding and retrying once fresh.");
                    await DownloadAsync(
                        http, url, destination, expectedSize, expectedSha256, progress, cancel);
                    return;
                }

                throw new DamagedFileException();
            }
        }

        // File.Move is called here without overwrite, so an existing file is removed first.
        if (File.Exists(destination)) File.Delete(destination);
        File.Move(partial, destination);
    }

    /// <summary>
    /// An error a retry cannot fix is rethrown straight away — ignoring it would
    /// wait out the whole budget and only then report a network failure.
    /// </summary>
    public static async Task DownloadPatientlyAsync(
        HttpClient http, IReadOnlyList<Uri> sources, string destination,
        long expectedSize, string expectedSha256,
        IProgress<long>? progress = null, Action<bool>? onOffline = null,
        Func<bool>? isOnline = null,
        Func<TimeSpan, CancellationToken, Task>? wait = null,
        CancellationToken cancel = default)
    {
        // Task.Delay takes int milliseconds, so the pause is capped at seven days: 7 × 24 × 3600 ×
        // 1000 = 604,800,000 ms, which fits in an int.
        wait ??= (span, token) => Task.Delay((int)Math.Min(span.TotalMilliseconds, 7L * 24 * 3600 * 1000), token);
        var offline = false;

        for (var attempt = 1;; attempt++)
        {
            Exception failure;

            try
            {
                await DownloadAsync(
                    http, sources, destination, expectedSize, expectedSha256,
                    progress, cancel);

                if (offline) onOffline?.Invoke(false);
                if (attempt > 1)
                    Log.Info(
                        $"{destination}: got through on attempt {attempt}/{RetryPauses.Count + 1}.");
                return;
            }

            // Снаружи (отмена) и нехватку места повтор не чинит, их не глотать.
            catch (Exception error) when (error is HttpRequestException or TimeoutException or IOException)
            {
                failure = error;
            }

            // Без сети попытки не тратятся: ждём, пока она вернётся.
            if (isOnline is not null && !isOnline())
            {
                if (!offline)
                {
                    offline = true;
                    onOffline?.Invoke(true);
                }

                // This cancels the loop's increment, so time spent offline uses up no attempt; the
                // connection is checked again every StallTimeout.
                attempt--;
                await wait(StallTimeout, cancel);
                continue;
            }

            if (offline)
            {
                offline = false;
                onOffline?.Invoke(false);
            }

            // With the default four pauses there are five attempts, and the fifth failure is
            // rethrown with its original stack trace.
            if (attempt > RetryPauses.Count)
            {
                Log.Warn(
                    $"{destination}: giving up after {attempt} attempts — {failure.Message}");
                ExceptionDispatchInfo.Throw(failure);
            }

            // With the default list the first retry starts at once, and later ones after 5, 15 and
            // 30 seconds.
            var pause = RetryPauses[attempt - 1];
            Log.Warn(
                $"{destination}: download failed (attempt {attempt}): {failure.Message} Retrying in {(int)pause.TotalMilliseconds} ms…");

            await wait(pause, cancel);
        }
    }

    private static bool EnoughSpace(string destination, long expectedSize)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetDirectoryName(Path.GetFullPath(destination)));
            if (string.IsNullOrEmpty(root)) return true;

            var partial = destination + ".part";
            // For example, expectedSize 1,500,000,000 with 500,000,000 already on disk needs at
            // least 1,050,000,000 bytes free.
            long already = File.Exists(partial) ? new FileInfo(partial).Length : 0;

            // Запас в 50 МБ сверх недостающего.
            return new DriveInfo(root).AvailableFreeSpace >= expectedSize - already + 50_000_000;
        }
        catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // Не узнать — не мешать.
            return true;
        }
    }

    private static bool IsDiskFull(IOException error)
    {
        // ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL.
        var code = error.HResult & 0xFFFF;
        // The mask keeps the low 16 bits of the HResult, where the Windows error code sits.
        return code == 39 || code == 112;
    }

    private static TimeoutException Stalled() => new(
        "Скачивание остановилось: сервер перестал отвечать. Запустите ещё раз, оно продолжится с того же места.");

    /// <summary>Сколько ждать очередной порции данных, прежде чем считать передачу остановившейся.</summary>
    public static TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(30);

    public static IReadOnlyList<TimeSpan> RetryPauses { get; set; } =
    [
        TimeSpan.Zero,
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
    ];
}
