using System.Security.Cryptography;

namespace CalvaVo.Core.Licensing;

/// <summary>The plan a licence grants.</summary>
public enum LicensePlan { Free, Pro }
