using System.Text.Json;
using System.Text.Json.Nodes;
using VoiceInput.Core.Account;
namespace VoiceInput.Core.Sync;

/// <summary>
/// Typed failure: callers classify by <see cref="Kind"/>, never by parsing a message.
/// </summary>
public sealed class DriveException : Exception
{
    public DriveFailure Kind { get; }
    public int Status { get; }
    /// <summary>
    /// The status is part of the message only for logs; classification uses Kind.
    /// </summary>
    public DriveException(DriveFailure k, int status) : base($"drive {k} http={status}") { Kind = k; Status = status; }
}
