namespace CalvaVo.Core.Recovery;

/// <summary>The steps a user can see happening, plus the two ways it stops.</summary>
public enum PairStep
{
    /// <summary>
    /// FindingPhone is zero, so an unset step reads as the first.
    /// </summary>
    FindingPhone,
    Connecting,
    ShowCode,
    WaitingForPhone,
    SendingProfile,
    Done,
    Failed,
}
