/*
 * Two enumerations: access gate states and kinds of download failure.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VoiceInput.Core;

public enum Gate { Open, Checking, SignIn, Subscribe, Offline }

public enum DownloadFailure { Network, NoSpace, Disk, Damaged }
