/*
 * Mutable records that carry host facts between collectors and agents; each string field starts
 * empty rather than null.
 */
using System;

namespace Bralaria.Agents;

internal sealed class ProcInfo
{
    public int Pid, Ppid;
    public string Name = "";
    public string Exe = "";
    /// <summary>
    /// Derived from Exe, so it becomes true only once an image path is filled in.
    /// </summary>
    public bool Accessible => !string.IsNullOrEmpty(Exe);
    public string CommandLine = "";
    /// <summary>
    /// The default value means the creation time is unknown, and StagePlatform skips such entries.
    /// </summary>
    public DateTime CreateTime;   // UTC
    public int Threads, Handles;
    public long WorkingSet;
}

internal sealed class SignatureInfo
{
    /// <summary>
    /// "Unknown" satisfies neither IsValid nor IsBad, so an unchecked signature falls into the
    /// middle of the severity ladder.
    /// </summary>
    public string Status = "Unknown";
    public string Signer = "";
    public string Catalog = "";
    public bool IsValid => Status == "Valid";
    public bool IsBad => Status is "NotSigned" or "HashMismatch" or "Untrusted";
}

internal sealed class TaskInfo
{
    public string Name = "";
    public string Path = "";
    public string Execute = "";
    public string Arguments = "";
}

internal sealed class AutorunInfo
{
    public string Key = "";
    public string Name = "";
    public string Value = "";
}
