using System.Net.Http;
using VoiceInput.Core.Device;

namespace VoiceInput.Core.Diag;

/// <summary>
/// Glue for the speed log: own the upload pipeline and hand the app a
/// ready-to-use timing factory. Failure here must never block dictation
/// startup, so every step is guarded and null means "no log".
/// </summary>
public static class SpeedMarks
{
    /// <summary>
    /// Returns both values or neither: a null pair means the speed log is off for this session, and
    /// callers must treat it as "no log" rather than an error.
    /// </summary>
    public static (NetTiming? Net, Func<int, string, long, IAttemptTiming>? Factory)
        Create(
            HttpClient http,
            DeviceIdentity device,
            IClock clock,
            string baseUrl,
            string appVersion,
            Func<string>? net = null)
    {
        try
        {
            var u = new TraceUploader(http, device, baseUrl);
            var netTiming = new NetTiming(clock, u.AsUploadFunc(), appVersion);
            // When no network probe is supplied every timing is tagged "other"; the second
            // argument fixes the source tag to "main".
            return (netTiming, netTiming.TimingFactory(net ?? (() => "other"), "main"));
        }
        catch
        {
            return (null, null);
        }
    }
}
