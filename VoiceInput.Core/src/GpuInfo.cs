namespace VoiceInput.Core;

/// <summary>The vendor's own index, not the position in the list.</summary>
public sealed record GpuInfo(int Index, string Name, bool Integrated);
