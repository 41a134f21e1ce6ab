namespace CalvaVo.Core.Doctor;

/// <summary>
/// What happened.
/// </summary>
public enum TimelineCategory
{
    /// <summary>
    /// AppCrash is value zero, the default of an unset category.
    /// </summary>
    AppCrash,
    UnexpectedShutdown,
    CalvaVoAction,
}
