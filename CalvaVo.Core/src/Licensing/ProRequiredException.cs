namespace CalvaVo.Core.Licensing;

/// <summary>Thrown by a Pro feature asked to run without a Pro licence.</summary>
public sealed class ProRequiredException(string? message = null)
    : Exception(message ?? "This needs CalvaVo Pro.");
