namespace CalvaVo.Core.Programs;

/// <summary>One leftover: its kind, path and size in bytes.</summary>
public sealed record Leftover(LeftoverKind Kind, string Path, long Bytes);
