using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace CalvaVo.Core.Programs;

/// <summary>One leftover: its kind, path and size in bytes.</summary>
public sealed record Leftover(LeftoverKind Kind, string Path, long Bytes);
