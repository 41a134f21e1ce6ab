/*
 * Holds the shield state for display. Its properties are set only in an object initializer, and
 * Evidence defaults to an empty list so readers need no null check.
 */
using System;
using System.Collections.Generic;

namespace CalvaVo.Core.Shield;

/// <summary>What the shield status shows the user.</summary>
public sealed class ShieldStatus
{
    public bool Watching { get; init; }
    public int Score { get; init; }
    public Severity Level { get; init; }
    public int Canaries { get; init; }
    public bool ProcessWatchRunning { get; init; }
    public bool SnapshotTaken { get; init; }
    public string? ProcessWatchError { get; init; }
    public DateTimeOffset? LastCheckUtc { get; init; }
    public IReadOnlyList<Evidence> Evidence { get; init; } = Array.Empty<Evidence>();
}
