/*
 * Defines an immutable record holding a component, key, ratio and extra arguments.
 */
namespace CalvaVo.Core.PerfLab
{
    /// <summary>
    /// Record equality compares Args by array reference, not element by element.
    /// </summary>
    public sealed record AdviceReason(Component Component, string Key, double Ratio, params object[] Args);
}
