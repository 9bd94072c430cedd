/*
 * WasapiAudioInput opens a WASAPI shared-mode capture on a device from an optional factory or on
 * the default capture endpoint, then raises a private copy of each raw buffer. AudioCapture builds
 * an input through its factory on Start. It converts each raw chunk to 16 kHz mono 16-bit PCM with
 * a PcmFormatConverter and appends the result to a MemoryStream until a byte cap is reached. One
 * lock guards all recording state, and events are raised after the lock is released. The call
 * order is Start then Stop. Stop detaches and disposes the input, returns the collected bytes and
 * raises Stopped with null, while input failures reach Stopped with their exception only while
 * recording.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using VoiceInput.Core;

namespace VoiceInput.Platform.Audio;

/// <summary>
/// Carries one captured chunk and its valid byte count; WasapiAudioInput always passes a fresh
/// array whose length equals Count.
/// </summary>
public sealed class AudioInputDataEventArgs : EventArgs
{
    public byte[] Buffer { get; }
    public int Count { get; }

    public AudioInputDataEventArgs(byte[] buffer, int count)
    {
        Buffer = buffer;
        Count = count;
    }
}

/// <summary>
/// WASAPI 共享模式擷取（預設格式 48k/2ch float）。原始 bytes 交給 AudioCapture 轉換。
/// </summary>
public sealed class WasapiAudioInput : IAudioInput, IDisposable
{
    private readonly Func<MMDevice>? _deviceFactory;
    private WasapiCapture? _capture;
    /// <summary>
    /// Created lazily on the first Start that has no device factory, then reused by later starts
    /// until Dispose.
    /// </summary>
    private MMDeviceEnumerator? _enumerator;

    // 0x80070005
    private const int E_ACCESSDENIED = unchecked((int)0x80070005);
    // 0x80070490：裝置不存在
    private const int E_NOTFOUND = unchecked((int)0x80070490);

    /// <summary>
    /// Holds the 48 kHz stereo float default only until Start, which replaces it with the device's
    /// mix format, so callers must read it after Start returns.
    /// </summary>
    public WaveFormat Format { get; private set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    /// <summary>非 null 時用它拿裝置；null 走預設裝置。</summary>
    public WasapiAudioInput(Func<MMDevice>? deviceFactory = null) => _deviceFactory = deviceFactory;

    public event EventHandler<AudioInputDataEventArgs>? DataAvailable;
    public event EventHandler<Exception?>? Stopped;

    /// <summary>找不到裝置、麥克風權限被拒時丟 AudioCaptureException；其他裝置錯誤原樣上拋。</summary>
    public void Start()
    {
        try
        {
            MMDevice device;
            if (_deviceFactory is not null) device = _deviceFactory();
            else
            {
                _enumerator ??= new MMDeviceEnumerator();
                // Checking for a default endpoint first turns a missing microphone into NoDevice
                // instead of a COM error from GetDefaultAudioEndpoint.
                if (!_enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console))
                    throw new AudioCaptureException(AudioCaptureError.NoDevice, "找不到麥克風");
                device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            }
            _capture = new WasapiCapture(device);
            Format = _capture.WaveFormat;            // 共享模式混音格式（WAVEFORMATEX）
            // Handlers are attached before StartRecording so no early buffer or stop notification
            // is missed.
            _capture.DataAvailable += OnData;
            _capture.RecordingStopped += OnStopped;
            _capture.StartRecording();
        }
        catch (COMException e) when (e.HResult == E_ACCESSDENIED)
        {
            // Access-denied and not-found HRESULTs become AudioCaptureException with the COM error
            // as inner exception; any other COMException is rethrown unchanged.
            throw new AudioCaptureException(AudioCaptureError.PermissionDenied, "麥克風權限被拒", e);
        }
        catch (COMException e) when (e.HResult == E_NOTFOUND)
        {
            throw new AudioCaptureException(AudioCaptureError.NoDevice, "找不到麥克風", e);
        }
    }

    public void Stop()
    {
        // Errors are swallowed so Stop may be called before Start or more than once.
        try { _capture?.StopRecording(); } catch { /* no active capture */ }
    }

    public void Dispose()
    {
        try { _capture?.Dispose(); } catch { /* no active capture */ }
        try { _enumerator?.Dispose(); } catch { /* 釋放失敗可忽略 */ }
        _capture = null;
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        // Zero-length callbacks are dropped, so listeners never receive an empty chunk.
        if (e.BytesRecorded <= 0) return;
        var copy = new byte[e.BytesRecorded];     // e.Buffer 會被 NAudio 重用
        Buffer.BlockCopy(e.Buffer, 0, copy, 0, e.BytesRecorded);
        DataAvailable?.Invoke(this, new AudioInputDataEventArgs(copy, copy.Length));
    }

    /// <summary>
    /// Forwards NAudio's stop exception, which is null on a normal stop.
    /// </summary>
    private void OnStopped(object? sender, StoppedEventArgs e) => Stopped?.Invoke(this, e.Exception);
}

/// <summary>
/// 錄音管線：輸入裝置的原始 bytes → 轉成 16k/mono s16le → 累積。
/// - 轉換由 PcmFormatConverter 做（多聲道取平均，不是只拿左聲道）。
/// - 到上限（預設 120 秒）只觸發一次 MaxDurationReached；之後不再累積，但 PcmAvailable 照發，
///   停止與否由上層決定。
/// </summary>
public sealed class AudioCapture : IAudioCapture, IDisposable
{
    /// <summary>
    /// Guards _pcm, _input, _converter, _maxFired and IsRecording; subscriber code is never run
    /// while it is held.
    /// </summary>
    private readonly object _lock = new();
    private readonly Func<IAudioInput> _inputFactory;

    /// <summary>
    /// Replaced on every Start, so bytes from an earlier recording never mix into a new one; Stop
    /// copies it but leaves it in place.
    /// </summary>
    private MemoryStream _pcm = new();
    private IAudioInput? _input;
    private PcmFormatConverter? _converter;
    private bool _maxFired;

    /// <summary>錄音上限的位元組數。</summary>
    private readonly long _maxBytes;

    public bool IsRecording { get; private set; }

    /// <summary>
    /// production（new AudioCapture()）用真 NAudio；tests 注入 IAudioInput。
    /// </summary>
    public AudioCapture()
        : this(() => new WasapiAudioInput()) { }

    /// <summary>
    /// maxSeconds is capped at AudioLimits.MaxRecordSec, so a caller can shorten the limit but
    /// never raise it.
    /// </summary>
    public AudioCapture(Func<IAudioInput> inputFactory, double maxSeconds = AudioLimits.MaxRecordSec)
    {
        _inputFactory = inputFactory;
        _maxBytes = PcmFormat.BytesOf(Math.Min(maxSeconds, AudioLimits.MaxRecordSec));
    }

    public event EventHandler<PcmChunkEventArgs>? PcmAvailable;
    public event EventHandler<Exception?>? Stopped;           // 非 null = 錄音中斷；null = 正常停止
    public event EventHandler? MaxDurationReached;            // 達到錄音上限（只觸發一次）

    public void Start()
    {
        lock (_lock)
        {
            // A second Start while recording returns without resetting the buffer or replacing the
            // input.
            if (IsRecording) return;
            _pcm = new MemoryStream();
            _maxFired = false;
            var input = _inputFactory();   // 在 IsRecording 為真前就建好，失敗不改狀態
            try
            {
                input.DataAvailable += OnData;
                input.Stopped += OnInputStopped;
                input.Start();
                // The converter is built after input.Start because Format holds the real mix
                // format only then. A buffer arriving meanwhile on another thread blocks on the
                // lock and sees the finished state.
                _converter = new PcmFormatConverter(input.Format);
            }
            catch
            {
                // 半初始化失敗（Start 拋、WaveFormat 不支援）：退訂、釋放、IsRecording 維持 false
                // 例外照原樣上拋
                input.DataAvailable -= OnData;
                input.Stopped -= OnInputStopped;
                try { input.Dispose(); } catch { /* no active capture */ }
                throw;
            }
            // Stored only after full success, so Stop never sees a half-started input.
            _input = input;
            IsRecording = true;
        }
    }

    private void OnData(object? sender, AudioInputDataEventArgs e)
    {
        byte[] pcm;
        var fire = false;
        lock (_lock)
        {
            // Late callbacks after Stop are ignored, because IsRecording is false and the
            // converter is cleared.
            if (!IsRecording || _converter is null) return;
            pcm = _converter.Convert(e.Buffer, e.Count);
            // The converter may hold back input it cannot convert yet, such as resampler history,
            // and return nothing.
            if (pcm.Length == 0) return;
            // With _maxBytes 1000, 900 stored and a 200-byte chunk, room is 100, so 100 bytes are
            // kept and the length reaches 1000; fire is set once, and later chunks write nothing
            // but are still raised in full.
            var room = _maxBytes - _pcm.Length;
            if (room > 0) _pcm.Write(pcm, 0, (int)Math.Min(room, pcm.Length));
            if (_pcm.Length >= _maxBytes && !_maxFired)
            {
                _maxFired = true;
                fire = true;
            }
        }
        PcmAvailable?.Invoke(this, new PcmChunkEventArgs(pcm));   // UI 只收最終事件，不碰內部格式
        if (fire) MaxDurationReached?.Invoke(this, EventArgs.Empty);
    }

    private void OnInputStopped(object? sender, Exception? ex)
    {
        // Only abnormal stops during recording are forwarded; a normal end is reported by Stop
        // itself with null, so subscribers never get both for one stop.
        bool isRecording;
        lock (_lock) { isRecording = IsRecording; }
        if (isRecording && ex is not null) Stopped?.Invoke(this, ex);
    }

    public byte[] Stop()
    {
        IAudioInput? input;
        lock (_lock)
        {
            if (!IsRecording) return Array.Empty<byte>();
            // Clearing IsRecording under the lock first makes concurrent OnData calls stop
            // accumulating and makes a repeated Stop return an empty array.
            IsRecording = false;
            input = _input;
            _input = null;
        }
        if (input is not null)
        {
            // Stopped before detaching, so an error raised by this stop finds IsRecording false
            // and is not forwarded.
            try { input.Stop(); } catch
            {
                /* no active capture */
            }
            input.DataAvailable -= OnData;
            input.Stopped -= OnInputStopped;
            // 先 Stop 再 Dispose，釋放裝置
            try
            {
                input.Dispose();
            }
            catch
            {
                /* no active capture */
            }
        }

        byte[] data;
        // The converter is dropped so the next Start builds one for whatever format that device
        // reports.
        lock (_lock) { data = _pcm.ToArray(); _converter = null; }
        // Raised with null on every Stop that ends a recording, even if the input had already
        // failed with an error.
        Stopped?.Invoke(this, null);
        return data;
    }

    public void Dispose()
    {
        // Same as Stop with errors swallowed; the recorded bytes are discarded.
        try { Stop(); } catch { /* no active capture */ }
    }
}
