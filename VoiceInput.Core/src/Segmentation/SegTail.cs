namespace VoiceInput.Core.Segmentation;

/// <summary>Finish 返回的尾段：Silent=尾巴无有声帧（可丢）；否则并上传。</summary>
public sealed record SegTail(byte[] Pcm, bool Silent, double RealSec);
