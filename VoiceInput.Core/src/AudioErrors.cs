/*
 * Error kinds for audio capture and for encoding recordings to AAC through Media Foundation.
 */
namespace VoiceInput.Core;

public enum AudioCaptureError { NoDevice, PermissionDenied, DeviceFailed }

public enum AudioEncodeError { None, MediaFoundationUnavailable, AacEncoderMissing, InvalidInput, EncodeFailed, LimitViolation }
