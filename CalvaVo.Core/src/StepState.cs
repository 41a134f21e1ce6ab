namespace CalvaVo.Core;

/// <summary>Where one step of a multi-step operation stands.</summary>
public enum StepState
{
    /// <summary>
    /// Waiting is zero, so a new step starts out waiting.
    /// </summary>
    Waiting,
    Working,
    Done,
    Skipped,
    Failed,
}
