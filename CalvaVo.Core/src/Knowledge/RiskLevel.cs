namespace CalvaVo.Core.Knowledge;

/// <summary>How risky an action is, from safe to considered.</summary>
public enum RiskLevel { Safe, Mild, Considered }
