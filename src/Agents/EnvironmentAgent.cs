/*
 * Runs a sequence of stages that each check one part of the host environment and return
 * detections, calling Clean with a summary when a stage finds nothing. StageWindows takes a
 * snapshot of the top-level windows into _windows. StageOverlays and StageOwnership later read
 * that snapshot, and both compare it against HostFacts.Processes. The virtualization and hardware
 * stages read the SystemInfo field map and match it against Knowledge tables. StagePlatform
 * compares process creation times with the boot time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralaria.Agents;

/// <summary>
/// Agent #4: everything that shapes the machine's visible environment —
/// topmost click-through overlay windows (the drawing layer of ESP-style
/// cheats), virtualization artifacts, hardware identifier sanity, and
/// process/clock consistency.
/// </summary>
internal sealed class EnvironmentAgent : ScannerAgent
{
    internal override string Name => "SCAN-4";
    internal override string Title => "Scan #4";
    internal override string Focus => "overlays, virtualization, hardware identity";

    /// <summary>
    /// Filled by StageWindows and read by StageOverlays and StageOwnership. If StageWindows has not
    /// run, this is empty: StageOverlays then reports clean, and StageOwnership finds no orphans.
    /// </summary>
    private List<NativeMethods.WindowInfo> _windows = new();
    private const long MinOverlayArea = 10_000;   // ignore tooltips and tiny helpers

    /// <summary>
    /// The list order puts window enumeration ahead of the two stages that depend on _windows.
    /// </summary>
    protected override List<Stage> BuildStages() => new()
    {
        new Stage { Label = "enumerating desktop windows",        Weight = 1, Run = StageWindows },
        new Stage { Label = "classifying overlay surfaces",       Weight = 2, Run = StageOverlays },
        new Stage { Label = "detecting virtualization artifacts", Weight = 2, Run = StageVirtualization },
        new Stage { Label = "auditing hardware identifiers",      Weight = 2, Run = StageHardwareIdentity },
        new Stage { Label = "checking platform integrity",        Weight = 1, Run = StagePlatform },
        new Stage { Label = "correlating window ownership",      Weight = 1, Run = StageOwnership },
    };

    private IEnumerable<Detection> StageWindows()
    {
        // Replaces the previous snapshot outright instead of appending to it, so a repeated run
        // does not double-count windows.
        _windows = NativeMethods.EnumerateWindows();
        Note($"{_windows.Count} top-level windows enumerated");
        Clean("Desktop window enumeration", $"{_windows.Count} windows");
        // This stage only gathers data and never produces detections of its own.
        return System.Array.Empty<Detection>();
    }

    private IEnumerable<Detection> StageOverlays()
    {
        var findings = new List<Detection>();
        // GroupBy followed by First keeps one entry per pid, so duplicate pids in the snapshot do
        // not make ToDictionary throw.
        var procs = HostFacts.Processes
            .GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First());
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var w in _windows)
        {
            // Hidden windows, windows below MinOverlayArea and non-layered windows are dropped
            // before any ownership or signature work is done.
            if (!w.Visible || w.Area < MinOverlayArea || !w.Layered) continue;
            // A plain layered window is not an overlay; only windows that are
            // always-on-top or click-through count.
            if (!(w.TopMost || w.ClickThrough)) continue;

            // When the pid is missing from the snapshot, owner stays null and pname is empty. The
            // pid string then acts as the dedup key, so such windows are still reported once per
            // pid.
            procs.TryGetValue(w.Pid, out var owner);
            var pname = owner?.Name ?? "";
            var key = pname.Length > 0 ? pname : w.Pid.ToString();
            // Keys are compared case-insensitively, and only the first qualifying window per owner
            // is described. Two processes with the same name share one finding.
            if (!reported.Add(key)) continue;    // one finding per process

            var known = Knowledge.OverlaySoftware.TryGetValue(pname, out var knownName) ? knownName : "";
            // The signature is checked only when an image path is known. Otherwise the default
            // SignatureInfo has Status "Unknown", which is neither valid nor bad.
            var sig = owner is { Exe.Length: > 0 } ? HostFacts.Signature(owner.Exe) : new SignatureInfo();
            var trusted = Knowledge.TrustedSignerNote(sig.Signer);
            var unreadable = owner is null || string.IsNullOrEmpty(owner.Exe);

            // Severity ladder: known overlay software, or a trusted signer with a valid signature,
            // gives Info at 0.9. Any other valid signature gives Low at 0.4. An unreadable path or
            // a status that is not bad gives Low at 0.25. Only a readable image whose status is
            // NotSigned, HashMismatch or Untrusted reaches High at 0.6.
            Severity sev;
            double conf;
            if (known.Length > 0 || (trusted.Length > 0 && sig.IsValid))
            {
                sev = Severity.Info; conf = 0.9;
            }
            else if (sig.IsValid) { sev = Severity.Low; conf = 0.4; }
            else if (unreadable || !sig.IsBad) { sev = Severity.Low; conf = 0.25; }
            else { sev = Severity.High; conf = 0.6; }

            // The Key lowercases the process name so the same owner yields the same key regardless
            // of casing. The description tries the known-software text first, then the
            // unreadable-path text, then the signature status.
            findings.Add(new Detection
            {
                Name = "Overlay window composited over other applications",
                Severity = sev, Confidence = conf,
                Category = "overlay",
                Subject = pname.Length > 0 ? pname : $"pid {w.Pid}",
                Key = "overlay:" + (pname.Length > 0 ? pname.ToLowerInvariant() : w.Pid.ToString()),
                Description =
                    $"{owner?.Name ?? "Unknown process"} (pid {w.Pid}) owns a {w.Width}x{w.Height} " +
                    $"layered window {(string.IsNullOrEmpty(w.Title) ? "'(untitled)'" : $"'{ProcessAgent.Truncate(w.Title, 60)}'")} " +
                    $"(class {w.ClassName}){(w.ClickThrough ? ", click-through" : "")}" +
                    $"{(w.TopMost ? ", always-on-top" : "")}. " +
                    (known.Length > 0
                        ? $"Identified as {known}."
                        : unreadable
                            ? "The owning process's image path could not be read, so its signature is unknown — " +
                              "this is a visibility limit (run elevated for full coverage), not a finding about the software."
                            : $"Owner signature: {sig.Status}" +
                              (trusted.Length > 0 ? $" ({trusted})." : ".")),
            }.Ev("pid", w.Pid).Ev("process", pname)
             .Ev("path", owner?.Exe ?? "").Ev("window_title", w.Title).Ev("window_class", w.ClassName)
             .Ev("size", $"{w.Width}x{w.Height}").Ev("layered", w.Layered)
             .Ev("click_through", w.ClickThrough).Ev("topmost", w.TopMost)
             .Ev("signature_status", sig.Status).Ev("signer", sig.Signer)
             .Ev("known_software", known));
        }
        // Clean is recorded only when no window passed every filter.
        if (findings.Count == 0)
            Clean("Overlay surface classification", "no layered always-on-top windows");
        return findings;
    }

    private IEnumerable<Detection> StageVirtualization()
    {
        var findings = new List<Detection>();
        var si = HostFacts.SystemInfo;
        var evidence = new List<string>();
        var families = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Each field is lowercased and substring-matched against every VmIndicators needle. One
        // field can match several needles and add several evidence lines, while the families set
        // keeps each family name once regardless of case.
        foreach (var field in new[] { "Manufacturer", "Model", "BiosVendor", "BoardProduct" })
        {
            var val = (si.GetValueOrDefault(field) ?? "").ToLowerInvariant();
            if (val.Length == 0) continue;
            foreach (var (needle, family) in Knowledge.VmIndicators)
                if (val.Contains(needle))
                {
                    evidence.Add($"{field}={si.GetValueOrDefault(field)} → {family}");
                    families.Add(family);
                }
        }
        // Each Nics entry must contain '|', and the text after it is taken as the MAC. For
        // example, "eth0|AA-BB-CC-11-22-33" becomes "aa:bb:cc:11:22:33", and its first eight
        // characters, "aa:bb:cc", are looked up. Entries without '|' or with MACs shorter than
        // eight characters are skipped.
        foreach (var nic in (si.GetValueOrDefault("Nics") ?? "").Split(';'))
        {
            var idx = nic.IndexOf('|');
            if (idx < 0) continue;
            var mac = nic[(idx + 1)..].ToLowerInvariant().Replace('-', ':');
            if (mac.Length < 8) continue;
            var prefix = mac[..8];
            if (Knowledge.VmMacPrefixes.TryGetValue(prefix, out var family))
            {
                evidence.Add($"MAC {nic} → {family}");
                families.Add(family);
            }
        }

        // A single evidence line is enough for one finding, and the confidence does not depend on
        // how many indicators matched.
        if (evidence.Count > 0)
        {
            findings.Add(new Detection
            {
                Name = "Virtualization artifacts present",
                Severity = Severity.Low, Confidence = 0.8,
                Category = "virtualization", Subject = string.Join(", ", families),
                Key = "virtualization:host", Mitre = "T1497",
                Description =
                    $"Hardware identity fields indicate {string.Join(", ", families)}. Running a game " +
                    "inside a VM places any cheat outside the guest where in-guest protection cannot observe it. " +
                    "This is conclusive evidence of virtualization and no evidence at all of cheating — the machine may " +
                    "simply be a VM, and virtual adapters from Hyper-V, WSL, Docker or VirtualBox produce these MAC prefixes on ordinary desktops.",
            }.Ev("indicators", string.Join("; ", evidence))
             .Ev("manufacturer", si.GetValueOrDefault("Manufacturer"))
             .Ev("model", si.GetValueOrDefault("Model")));
        }
        else Clean("Virtualization artifact check", "hardware identity consistent with bare metal");
        return findings;
    }

    private IEnumerable<Detection> StageHardwareIdentity()
    {
        var findings = new List<Detection>();
        var si = HostFacts.SystemInfo;
        var weak = new List<string>();

        // Serials are trimmed and null fields treated as empty before being checked against
        // GenericSmbiosValues.
        foreach (var field in new[] { "BiosSerial", "BoardSerial" })
        {
            var v = (si.GetValueOrDefault(field) ?? "").Trim();
            if (Knowledge.GenericSmbiosValues.Contains(v))
                weak.Add($"{field}='{v}'");
        }
        // Counts disk serials that match the placeholder set after splitting on ';' and trimming.
        var blankDisks = (si.GetValueOrDefault("DiskSerials") ?? "")
            .Split(';', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => Knowledge.GenericSmbiosValues.Contains(s)).Count();

        if (weak.Count > 0 || blankDisks > 0)
        {
            // Severity rises with the total count: one BiosSerial placeholder plus one matching
            // disk serial sums to 2, giving Medium, while a single hit stays Low.
            findings.Add(new Detection
            {
                Name = "Placeholder hardware identifiers",
                Severity = (weak.Count + blankDisks) > 1 ? Severity.Medium : Severity.Low,
                Confidence = 0.35, Category = "hwid", Subject = "smbios", Key = "hwid:identifiers",
                Mitre = "T1112",
                Description =
                    $"Hardware identity fields carry placeholder or empty values: {string.Join(", ", weak)}" +
                    (blankDisks > 0 ? $"; {blankDisks} disk serial(s) blank." : ".") +
                    " HWID spoofers produce exactly this pattern, and so do OEMs that ship boards without programming the SMBIOS fields. On its own this is weak evidence.",
            }.Ev("generic_fields", string.Join(", ", weak))
             .Ev("blank_disk_serials", blankDisks)
             .Ev("manufacturer", si.GetValueOrDefault("Manufacturer"))
             .Ev("model", si.GetValueOrDefault("Model"))
             .Ev("board_product", si.GetValueOrDefault("BoardProduct")));
        }
        else Clean("Hardware identifier audit", "SMBIOS and disk serials populated");
        return findings;
    }

    private IEnumerable<Detection> StagePlatform()
    {
        var findings = new List<Detection>();
        // The filter skips processes whose CreateTime was never set and allows two minutes of
        // slack. A process created 90 seconds before boot is ignored, while one created 3 minutes
        // before is counted.
        var boot = HostFacts.BootTime;
        // Processes that claim to have started before the box booted.
        var impossible = HostFacts.Processes
            .Where(p => p.CreateTime != default && p.CreateTime < boot.AddMinutes(-2))
            .ToList();
        if (impossible.Count > 0)
        {
            // Evidence lists at most six offending processes, though the description reports the
            // full count.
            findings.Add(new Detection
            {
                Name = "Process start times predate system boot",
                Severity = Severity.Low, Confidence = 0.4,
                Category = "clock_anomaly", Subject = "system_clock",
                Description =
                    $"{impossible.Count} process(es) report a creation time earlier than " +
                    "the recorded boot time. This usually means the system clock was changed after boot (time-zone updates and NTP corrections do it too), but clock manipulation is also used against time-based restrictions.",
            }.Ev("boot_time", boot.ToString("u"))
             .Ev("examples", string.Join("; ", impossible.Take(6)
                .Select(p => $"{p.Name} (pid {p.Pid}) @ {p.CreateTime:u}"))));
        }
        else Clean("System clock consistency", "no process predates the recorded boot time");
        return findings;
    }

    /// <summary>
    /// Window ownership against the process table. A visible window whose
    /// owner pid is not in the process snapshot may mean the owner hid itself
    /// from enumeration, or simply that it exited between the two snapshots,
    /// so this is reported as an indicator only.
    /// </summary>
    private IEnumerable<Detection> StageOwnership()
    {
        var findings = new List<Detection>();
        // Pids are taken from the process snapshot, which can be older or newer than the window
        // snapshot.
        var known = HostFacts.Processes.Select(p => p.Pid).ToHashSet();
        // Pid 0 is excluded. Each orphan window counts on its own, so one missing process with
        // three windows reports 3, and evidence is capped at ten windows.
        var orphans = _windows.Where(w => w.Pid != 0 && !known.Contains(w.Pid)).ToList();
        if (orphans.Count > 0)
        {
            findings.Add(new Detection
            {
                Name = "Window owned by a process absent from the process table",
                Severity = Severity.Medium, Confidence = 0.4, Category = "hidden_process",
                Subject = "window_ownership", Mitre = "T1564",
                Description =
                    $"{orphans.Count} window(s) are owned by process IDs that do not appear " +
                    "in the enumerated process table. Process hiding produces this; so does a process exiting between the two enumerations, which is common on a busy desktop.",
            }.Ev("windows", string.Join("; ", orphans.Take(10)
                .Select(w => $"pid {w.Pid} '{ProcessAgent.Truncate(w.Title, 40)}' [{w.ClassName}]"))));

        }
        else Clean("Window ownership correlation", "all windows resolve to known processes");
        return findings;
    }
}
