/*
 * Init-only result: Ok flag plus Error, PhoneId and Detail strings defaulting empty.
 */
namespace CalvaVo.Core.Recovery;

public sealed class PairResult
{
    public bool Ok { get; init; }
    public string Error { get; init; } = "";
    public string PhoneId { get; init; } = "";
    public string Detail { get; init; } = "";
}
