/*
 * Inspects the running process table in six weighted stages that the base Run executes in list
 * order, each stage reading HostFacts and returning detections, or else recording a clean check.
 * Stage order: signature checks on process images, grouping of modules mapped from user-writable
 * paths, parent/child and name-masquerade checks, handle-count outliers and a lookup of named
 * analysis tools. The base class stamps "SCAN-1" onto every detection and streams it out. Tick
 * calls from inside a stage report progress within that stage's slice of the bar. A stage that
 * throws is recorded as a failed-stage note, and the next stage still runs.
 */
using System.Diagnostics;
using System.IO;

namespace Bralaria.Agents;

/// <summary>
/// SCAN-1 — process identity and lineage. Answers "which binaries really are running here, and how
/// did they get where they are": executables not Authenticode-signed from user-writable locations,
/// modules the loader mapped in from odd directories, processes launched by a script host out of
/// user-writable directories, and image names that masquerade as trusted system binaries.
/// </summary>
sealed class ProcessAgent : ScannerAgent
{
    /// <summary>
    /// The base class copies this value into each detection's Scanner field and each clean check's
    /// Scanner field.
    /// </summary>
    internal override string Name => "SCAN-1";
    internal override string Title => "Scan #1";
    internal override string Focus => "process identity, module provenance, lineage";

    // Host processes that legitimately map exotic libraries. A foreign module inside one of these is
    // NOT suspicious (it lowers confidence instead of raising it).
    static readonly HashSet<string> PluginHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe", "msedge.exe", "firefox.exe", "code.exe", "devenv.exe", "python.exe", "pythonw.exe",
        "java.exe", "javaw.exe", "node.exe", "blender.exe", "unity.exe", "unrealeditor.exe", "obs64.exe",
    };

    /// <summary>
    /// Weights total 10, so the signature and module stages each cover 30% of progress and the
    /// others 10% each. For example, a Tick(0.5) during the module stage reports (1 + 3 + 3 × 0.5)
    /// / 10 × 100 = 55%.
    /// </summary>
    protected override List<Stage> BuildStages() => new()
    {
        new Stage { Label = "enumerating processes",        Weight = 1, Run = StageInventory },
        new Stage { Label = "verifying image signatures",   Weight = 3, Run = StageSignatures },
        new Stage { Label = "auditing loaded modules",      Weight = 3, Run = StageModules },
        new Stage { Label = "checking process lineage",     Weight = 1, Run = StageLineage },
        new Stage { Label = "profiling handles and threads",Weight = 1, Run = StageResources },
        new Stage { Label = "identifying analysis tooling", Weight = 1, Run = StageDualUse },
    };

    IEnumerable<Detection> StageInventory()
    {
        var all = HostFacts.Processes;
        int opaque = all.Count(p => !p.Accessible);
        Note($"{all.Count} processes enumerated; {opaque} opaque to this token");
        // The elevation note appears only when at least one process was opaque and the token is
        // not admin. An elevated scan with opaque processes reports just the count.
        if (opaque > 0 && !HostFacts.IsAdmin)
            Note("Image paths for protected/other-user processes are unavailable without elevation — those processes were not fully inspected.");
        Clean("Process table enumeration", $"{all.Count} processes");
        // This stage yields no detections; it contributes only notes and one clean check.
        return Array.Empty<Detection>();
    }

    IEnumerable<Detection> StageSignatures()
    {
        var found = new List<Detection>();
        int unreadable = 0;
        var procs = HostFacts.Processes;
        for (int i = 0; i < procs.Count; i++)
        {
            var p = procs[i];
            // Progress ticks on every 20th process at i/count, so the last tick stays below 1. The
            // base class's report after the stage completes the band.
            if (i % 20 == 0) Tick((double)i / Math.Max(procs.Count, 1), p.Name);
            // Processes with no image path cannot be signature-checked and are skipped without
            // being counted as unreadable.
            if (string.IsNullOrEmpty(p.Exe)) continue;
            var sig = HostFacts.Signature(p.Exe);
            if (sig.IsValid)                     { continue; }
            // Only a result that is neither valid nor bad is counted as unreadable. Only a bad
            // result goes on to be judged by location.
            if (!sig.IsBad) { unreadable++; continue; }       // can't judge — never guess
            bool userLoc = HostFacts.IsUserWritablePath(p.Exe);

            // An unsigned binary in Program Files is a dev/third-party build — worth knowing about,
            // not a verdict. An unsigned binary running from a drop folder is the point of this agent.
            if (!userLoc && HostFacts.IsSystemPath(p.Exe)) continue;

            // Two shapes reach here: a user-writable path (Medium, 0.55, T1036), or a path that is
            // neither user-writable nor a system path (Low, 0.30, no MITRE id).
            found.Add(new Detection
            {
                Name = userLoc ? "Unsigned executable running from user-writable location" : "Unsigned executable",
                Severity = userLoc ? Severity.Medium : Severity.Low,
                Confidence = userLoc ? 0.55 : 0.30,
                Category = "unsigned_process",
                Subject = p.Name,
                Mitre = userLoc ? "T1036" : "",
                Description = $"{p.Name} (pid {p.Pid}) runs from {p.Exe}, which has " +
                    $"Authenticode status '{sig.Status}'." +
                    (userLoc ? " The directory is writable without elevation, so the binary can be " +
                               "replaced by any code running as this user." : ""),
            }.Ev("pid", p.Pid).Ev("path", p.Exe).Ev("signature_status", sig.Status)
             .Ev("signer", sig.Signer).Ev("user_writable_location", userLoc)
             .Ev("command_line", Truncate(p.CommandLine, 300)));
        }
        if (unreadable > 0)
            Note($"{unreadable} process image(s) could not be signature-verified; treated as unknown " +
                 "rather than unsigned");
        // Each stage records its clean check only when it produced no detections, so a clean entry
        // and findings never coexist for one stage.
        if (found.Count == 0)
            Clean("Executable signature verification", "no running image failed Authenticode verification");
        return found;
    }

    IEnumerable<Detection> StageModules()
    {
        var found = new List<Detection>();
        var mods = HostFacts.ModulesByPid;
        // ToDictionary throws on a duplicate pid. The base Run catches that, notes the stage as
        // failed, and moves on to lineage.
        var procs = HostFacts.Processes.ToDictionary(p => p.Pid);
        // group path -> set of processes it appears in, so one injected DLL in 40 processes is ONE
        // finding, not 40
        var byModule = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        int examined = 0;
        int n = 0;
        foreach (var kv in mods)
        {
            // The post-increment makes the first tick use n = 1, so progress is (n / count) over
            // module lists, not over individual mappings.
            if (n++ % 25 == 0) Tick((double)n / Math.Max(mods.Count, 1));
            // Module lists whose pid is absent from the process table are dropped, since there is
            // no host name or path to compare against.
            if (!procs.TryGetValue(kv.Key, out var host)) continue;
            string hostDir = "";
            // hostDir is lowercased because it is compared against the lowercased module path. If
            // GetDirectoryName throws, hostDir stays empty and the own-directory exemption is off
            // for that host.
            try { hostDir = string.IsNullOrEmpty(host.Exe) ? "" : (Path.GetDirectoryName(host.Exe) ?? "").ToLowerInvariant(); } catch { }
            foreach (var path in kv.Value)
            {
                examined++;
                // This skips the mapping of the host's own image file, matched by file name only.
                if (string.Equals(Path.GetFileName(path), Path.GetFileName(host.Exe), StringComparison.OrdinalIgnoreCase)) continue;
                // Its own directory is expected; the finding is a library pulled from somewhere the
                // host has no business loading from (temp/cache/download folders).
                if (!HostFacts.IsUserWritablePath(path)) continue;
                string lowerPath = path.ToLowerInvariant();
                if (hostDir.Length > 0 && HostFacts.IsUnder(lowerPath, hostDir)) continue;
                var sig = HostFacts.Signature(path);
                // A valid signature alone is not enough to skip a module. The signer must also
                // have a non-empty trusted-signer note.
                if (sig.IsValid && Knowledge.TrustedSignerNote(sig.Signer).Length > 0) continue;
                // Grouping is by full module path, compared case-insensitively. Each entry records
                // "name(pid)", so one DLL in many processes becomes one finding.
                if (!byModule.TryGetValue(path, out var hosts)) byModule[path] = hosts = new List<string>();
                hosts.Add($"{host.Name}({host.Pid})");
            }
        }

        foreach (var kv in byModule)
        {
            string path = kv.Key;
            string file = Path.GetFileName(path);
            var sig = HostFacts.Signature(path);
            string knownNote = Knowledge.BenignExplanation(file);
            // Hosts are reduced to distinct image names. For example, "chrome.exe(10)" and
            // "chrome.exe(22)" collapse to one name, so wide stays false.
            var hostsList = kv.Value.Select(h => h.Split('(')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            bool wide = hostsList.Count > 1;
            bool allPlugins = hostsList.All(PluginHosts.Contains);
            // Example: a module in explorer.exe and chrome.exe is wide and not all plugin hosts,
            // giving High and 0.7. A known-software note drops it to Low and 0.25. If every host
            // is a plugin host, severity is capped at Low and confidence at 0.30.
            var sev = wide && !allPlugins ? Severity.High : Severity.Medium;
            double conf = wide ? 0.7 : 0.5;
            if (knownNote.Length > 0) { sev = Severity.Low; conf = 0.25; }
            if (allPlugins) { sev = sev > Severity.Low ? Severity.Low : sev; conf = Math.Min(conf, 0.30); }

            // The description names at most six hosts, while the host_processes evidence lists all
            // of them. Key is built from the lowercased path, so case variants share one key.
            found.Add(new Detection
            {
                Name = "Module loaded from user-writable path into running process",
                Severity = sev,
                Confidence = conf,
                Category = "foreign_module",
                Subject = file,
                Key = "foreign_module:" + path.ToLowerInvariant(),
                Mitre = "T1055.001",
                Description = $"{file} is mapped into {kv.Value.Count} process(es) " +
                    $"({string.Join(", ", kv.Value.Take(6))}) from {path}. Signature " +
                    $"status: {sig.Status}." + (knownNote.Length > 0 ? " Known software: " + knownNote + "." : "") +
                    (wide ? " It is present in multiple unrelated processes, which is the shape of a broadly-injected module." : ""),
            }.Ev("module_path", path).Ev("host_processes", string.Join(", ", kv.Value))
             .Ev("host_count", kv.Value.Count).Ev("signature_status", sig.Status)
             .Ev("signer", sig.Signer).Ev("known_software", knownNote)
             .Ev("plugin_host_only", allPlugins));
        }
        if (found.Count == 0)
            Clean("Loaded module provenance", $"{examined} module mappings reviewed");
        return found;
    }

    IEnumerable<Detection> StageLineage()
    {
        var found = new List<Detection>();
        var byPid = HostFacts.Processes.ToDictionary(p => p.Pid);
        // Both prefixes and the image path are lowercased and compared ordinally, which makes the
        // System32/SysWOW64 test case-insensitive.
        string sys32 = Path.Combine(HostFacts.WinDir, "System32").ToLowerInvariant();
        string sysWow = Path.Combine(HostFacts.WinDir, "SysWOW64").ToLowerInvariant();

        foreach (var p in byPid.Values)
        {
            // A binary wearing a Windows system name but living outside System32 is the oldest
            // process-masquerade trick going.
            if (Knowledge.SystemOnlyNames.Contains(p.Name) && !string.IsNullOrEmpty(p.Exe))
            {
                var exe = p.Exe.ToLowerInvariant();
                if (!exe.StartsWith(sys32, StringComparison.Ordinal) && !exe.StartsWith(sysWow, StringComparison.Ordinal))
                    found.Add(new Detection
                    {
                        Name = "System process name used outside System32",
                        Severity = Severity.High,
                        Confidence = 0.8,
                        Category = "masquerade",
                        Subject = p.Name,
                        Mitre = "T1036.005",
                        Description = $"A process named {p.Name} is running from {p.Exe}. " +
                                      $"Windows only ever launches this image from System32/SysWOW64, so this is name masquerading.",
                    }.Ev("pid", p.Pid).Ev("path", p.Exe).Ev("command_line", Truncate(p.CommandLine, 300)).Ev("parent_pid", p.Ppid));
            }

            // Spawned by a script host out of a user-writable directory: how loaders start.
            if (byPid.TryGetValue(p.Ppid, out var parent) && !string.IsNullOrEmpty(p.Exe) &&
                HostFacts.IsUserWritablePath(p.Exe) &&
                parent.Name.ToLowerInvariant() is "powershell.exe" or "cmd.exe" or "wscript.exe" or "mshta.exe")
            {
                // This requires the parent pid to be present in the current table. The parent name
                // is matched case-insensitively against four script hosts. A process can get both
                // this and the masquerade detection.
                found.Add(new Detection
                {
                    Name = "Executable in user-writable path spawned by a script host",
                    Severity = Severity.Medium,
                    Confidence = 0.45,
                    Category = "suspicious_launch",
                    Subject = p.Name,
                    Mitre = "T1059",
                    Description = $"{p.Name} was started from {p.Exe} by {parent.Name} " +
                        $"(pid {parent.Pid}). Script hosts launching binaries out of temp/appdata is a " +
                        $"common loader pattern, and also a common developer workflow.",
                }.Ev("pid", p.Pid).Ev("path", p.Exe).Ev("parent", parent.Name)
                 .Ev("parent_cmdline", Truncate(parent.CommandLine, 250)));
            }
        }
        if (found.Count == 0) Clean("Process lineage integrity", "no masquerading or script-host loaders");
        return found;
    }

    IEnumerable<Detection> StageResources()
    {
        var found = new List<Detection>();
        // Processes reporting zero handles are left out of both the median and the outlier check.
        var list = HostFacts.Processes.Where(p => p.Handles > 0).ToList();
        if (list.Count == 0) { Note("Handle counts unavailable"); return found; }
        var handleCounts = list.Select(p => p.Handles).OrderBy(h => h).ToList();
        // For an even count this picks the upper middle element. For example, [100, 200, 300, 400]
        // gives index 2, so the median is 300.
        int median = handleCounts[handleCounts.Count / 2];
        // The ceiling is twelve times the median, but never below 4000. A median of 300 gives
        // 4000; a median of 500 gives 6000.
        int ceiling = Math.Max(median * 12, 4000);
        foreach (var p in list)
        {
            if (p.Handles < ceiling) continue;
            // Plugin hosts and images on system paths are exempt however many handles they hold.
            if (PluginHosts.Contains(p.Name) || HostFacts.IsSystemPath(p.Exe)) continue;
            found.Add(new Detection
            {
                Name = "Process holding an anomalous number of handles",
                Severity = Severity.Low,
                Confidence = 0.3,
                Category = "handle_outlier",
                Subject = p.Name,
                Description = $"{p.Name} (pid {p.Pid}) holds {p.Handles} handles against " +
                              $"a system median of {median}. Handle hoarding can indicate a tool " +
                              $"keeping process handles open, but heavy applications do this too.",
            }.Ev("pid", p.Pid).Ev("handles", p.Handles).Ev("median", median)
             .Ev("threads", p.Threads).Ev("path", p.Exe));
        }
        if (found.Count == 0) Clean("Handle/thread profiling", $"median {median} handles, no outliers");
        return found;
    }

    IEnumerable<Detection> StageDualUse()
    {
        var found = new List<Detection>();
        foreach (var p in HostFacts.Processes)
        {
            // The lookup value is "name|role". A missing role yields "". A role containing
            // "injector" raises the detection to Medium with T1055; any other role gives Low with
            // T1622, both at 0.9 confidence.
            if (!Knowledge.DualUseTools.TryGetValue(p.Name, out var info)) continue;
            var parts = info.Split('|');
            string name = parts[0];
            string role = parts.Length > 1 ? parts[1] : "";
            bool injector = role.Contains("injector", StringComparison.OrdinalIgnoreCase);
            found.Add(new Detection
            {
                Name = "Analysis/injection tool running: " + name,
                Severity = injector ? Severity.Medium : Severity.Low,
                Confidence = 0.9,
                Category = "dual_use",
                Subject = p.Name,
                Mitre = injector ? "T1055" : "T1622",
                Description = $"{name} is running (pid {p.Pid}). {role}. Presence is not " +
                              $"evidence of cheating by itself; what matters is whether it was attached to a protected process.",
            }.Ev("pid", p.Pid).Ev("path", p.Exe).Ev("tool", name).Ev("role", role)
             .Ev("command_line", Truncate(p.CommandLine, 250)));
        }
        if (found.Count == 0) Clean("Analysis tooling check", "no debuggers or injectors running");
        return found;
    }

    /// <summary>
    /// Null or empty text yields "". Longer text is cut to max characters plus an ellipsis, so a
    /// 400-character command line with max 300 becomes 301 characters.
    /// </summary>
    internal static string Truncate(string text, int max) =>
        string.IsNullOrEmpty(text) ? "" : (text.Length <= max ? text : text[..max] + "…");
}
