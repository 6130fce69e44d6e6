/*
 * Scans other processes' address spaces for signs of code injection and reports them as Detection
 * records, using the staged pipeline from ScannerAgent. BuildStages fixes the order of six stages.
 * Selection fills _targets, the walk fills _regions keyed by pid, and the manual-map and thread
 * stages read only those cached regions, so they depend on the walk having run first. The hook
 * stage reads ntdll stubs inside the scanner's own process, and the phantom-module stage works
 * from HostFacts.ModulesByPid rather than the walked regions. Each analysis stage returns its
 * detections or records a Clean entry when it finds nothing.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Bralaria.Agents;

/// <summary>
/// Scanner #3 — Memory Integrity. Instead of looking for a forbidden program, it looks for the
/// *forms* injection takes: manual mapping (executable private memory that is not a file),
/// unbacked thread start addresses, inline hooks on ntdll syscall stubs, and modules still mapped
/// after their file was deleted. These are observations about memory, not claims about a named cheat.
/// </summary>
internal sealed class MemoryAgent : ScannerAgent
{
    internal override string Name => "SCAN-3";
    internal override string Title => "Scan #3";
    internal override string Focus => "memory regions, manual mapping, hooks, thread origins";

    /// <summary>Regions smaller than a page cannot hold a viable image and are dominated by stack
    /// guards and heap slack that produce noise without signal.</summary>
    private const int MinRegion = 4096;
    /// <summary>
    /// Size threshold (64 KiB) for a region to be probed for a PE header or counted as unbacked
    /// memory. Regions between MinRegion and this size still count toward the RWX check but are
    /// never probed.
    /// </summary>
    internal const int LargeRegion = 65536;
    /// <summary>Bytes read at a region's base for the PE probe: the first page, where e_lfanew may place the PE signature.</summary>
    internal const int PeProbeBytes = 4096;
    /// <summary>
    /// Caps selection: when more processes qualify, only the 1000 with the largest working sets are
    /// inspected.
    /// </summary>
    private const int MaxProcesses = 1000;

    /// <summary>
    /// Expected first four bytes of every watched stub. A stub whose first four bytes differ in any
    /// position is listed as hooked.
    /// </summary>
    private static readonly byte[] SyscallPrologue = { 0x4C, 0x8B, 0xD1, 0xB8 };

    /// <summary>Stubs whose first four bytes anti-cheat and endpoint-security products redirect.</summary>
    private static readonly string[] WatchedStubs =
    {
        "NtOpenProcess", "NtReadVirtualMemory", "NtWriteVirtualMemory", "NtAllocateVirtualMemory",
        "NtProtectVirtualMemory", "NtCreateThreadEx", "NtQuerySystemInformation",
        "NtQueryInformationProcess", "NtMapViewOfSection", "NtSetInformationThread",
        "NtResumeThread", "NtDeviceIoControlFile",
    };

    /// <summary>
    /// Filled by StageWalk only for processes whose regions could be read. The later stages iterate
    /// its keys, so a process that denied access never reaches the manual-map or thread checks.
    /// </summary>
    private readonly Dictionary<int, List<NativeMethods.MemRegion>> _regions = new();
    /// <summary>
    /// Replaced wholesale on each StageSelect run.
    /// </summary>
    private List<ProcInfo> _targets = new();

    /// <summary>
    /// Order matters here: StageSelect must precede StageWalk, and StageWalk must precede
    /// StageManualMap and StageThreads, because those two read _regions.
    /// </summary>
    protected override List<Stage> BuildStages() => new()
    {
        new Stage { Label = "selecting inspectable processes", Weight = 0.5, Run = StageSelect },
        new Stage { Label = "walking committed memory regions", Weight = 5,   Run = StageWalk },
        new Stage { Label = "detecting manually mapped images",  Weight = 2,  Run = StageManualMap },
        new Stage { Label = "resolving thread entry points",     Weight = 3,  Run = StageThreads },
        new Stage { Label = "checking syscall stubs for inline hooks", Weight = 1, Run = StageHooks },
        new Stage { Label = "verifying module backing files",    Weight = 1,  Run = StagePhantomModules },
    };

    private IEnumerable<Detection> StageSelect()
    {
        // Working set, not size: reading address ranges in GUI processes and services mostly produces
        // reserved-but-uncommitted spans that tell us nothing.
        _targets = HostFacts.Processes.Where(p => p.Pid > 4).OrderByDescending(p => p.WorkingSet).Take(MaxProcesses).ToList();
        // Only a note is recorded; the scan continues and simply collects fewer address spaces in
        // StageWalk.
        if (!HostFacts.IsAdmin) Note("Running unelevated: address spaces of other-user and protected processes cannot be opened, so memory coverage is partial.");
        Note($"{_targets.Count} processes selected for address-space inspection");
        return Array.Empty<Detection>();
    }

    private IEnumerable<Detection> StageWalk()
    {
        // Counts processes for which QueryMemoryRegions returned null; they are left out of
        // _regions.
        int denied = 0;
        for (int i = 0; i < _targets.Count; i++)
        {
            // Progress is the fraction of targets done; for example, 250 of 1000 reports 0.25.
            // Math.Max keeps the divisor at least 1.
            Tick((double)i / Math.Max(_targets.Count, 1), _targets[i].Name);
            var regions = NativeMethods.QueryMemoryRegions(_targets[i].Pid, 6000);
            if (regions is null) { denied++; continue; }
            _regions[_targets[i].Pid] = regions;
        }
        Note($"address space read for {_regions.Count} processes; {denied} access denied");
        // The total is summed over every cached region list, so it counts regions of all sizes,
        // not only executable ones.
        Clean("Committed memory enumeration", $"{_regions.Values.Sum(r => r.Count)} regions across {_regions.Count} processes");
        return Array.Empty<Detection>();
    }

    private IEnumerable<Detection> StageManualMap()
    {
        var found = new List<Detection>();
        // Processes missing from HostFacts.Processes are skipped below, because every detection
        // needs the process name and path.
        var byPid = HostFacts.Processes.ToDictionary(p => p.Pid);
        int i = 0;
        foreach (var (pid, regions) in _regions)
        {
            Tick((double)i++ / Math.Max(_regions.Count, 1), "");
            if (!byPid.TryGetValue(pid, out var proc)) continue;
            // Membership is by process name. It lowers severity and confidence for the PE findings
            // and suppresses the unbacked and RWX reports entirely.
            bool jit = Knowledge.JitHosts.Contains(proc.Name);

            // Executable and not an image, committed as at least a page. RWX is reported separately.
            var exec = regions.Where(r => r.Executable && !r.ImageBacked && r.Size >= MinRegion).ToList();
            // RWX regions are a subset of exec, so they also need to be at least MinRegion in size
            // and not image-backed.
            var rwx  = exec.Where(r => r.WritableAndExecutable).ToList();
            // Sorted largest first, so Take(24) below probes the 24 biggest regions. Any large
            // region past the 24th can never be classified as PE-backed or stripped.
            var big  = exec.Where(r => r.Size >= LargeRegion).OrderByDescending(r => r.Size).ToList();

            // PE sniff on the first page of the 24 largest candidates, where e_lfanew may place the PE signature.
            var heads = NativeMethods.ReadRegionHeads(pid, big.Take(24).Select(r => r.Base), PeProbeBytes);
            var peBacked = big.Where(r => heads.TryGetValue(r.Base, out var b) && NativeMethods.LooksLikePe(b)).ToList();
            // The strict check above rejects regions whose MZ header was erased, which manual mappers
            // do to defeat header scanning. Probe for such stripped PE images too.
            var peStripped = big.Where(r => heads.TryGetValue(r.Base, out var b) && NativeMethods.LooksLikeStrippedPe(b)).ToList();

            // Per process, at most one of the three region findings is emitted, strongest first. A
            // region matching both PE checks is reported only as an intact header.
            if (peBacked.Count > 0)
            {
                // Sizes are summed as long and cast to ulong, and KiB is truncated by integer
                // division. For example, regions of 65536 and 98304 bytes give 163840 bytes, shown
                // as 160 KiB.
                ulong total = (ulong)peBacked.Sum(r => (long)r.Size);
                // The evidence chain lists at most the first eight region bases in hex, while
                // region_count and total_bytes cover every matching region.
                found.Add(new Detection
                {
                    Name = "Manually mapped PE image in private memory",
                    Severity = jit ? Severity.Medium : Severity.High,
                    Confidence = jit ? 0.50 : 0.75,
                    Category = "manual_map", Subject = proc.Name,
                    Key = $"manual_map:{pid}:{proc.Name.ToLowerInvariant()}", Mitre = "T1055.002",
                    Description = $"{proc.Name} (pid {pid}) contains {peBacked.Count} private " +
                                  $"executable region(s) totalling {total / 1024} KiB that begin with " +
                                  "a DOS/PE header but are not backed by any file on disk. A normally loaded module is MEM_IMAGE and has a path; a PE image sitting in MEM_PRIVATE memory was written there directly, which is precisely what manual mapping does to stay out of the loader lists that anti-cheat enumerates." +
                                  (jit ? " Note that this process is a JIT runtime, which lowers confidence somewhat." : "")
                }.Ev("pid", pid).Ev("process", proc.Name).Ev("path", proc.Exe)
                 .Ev("region_count", peBacked.Count).Ev("total_bytes", total)
                 .Ev("addresses", string.Join(", ", peBacked.Take(8).Select(r => "0x" + r.Base.ToString("x"))))
                 .Ev("signature_status", HostFacts.Signature(proc.Exe).Status));
            }
            else if (peStripped.Count > 0)
            {
                // Same arithmetic as the intact-header case, over the stripped regions only.
                ulong total = (ulong)peStripped.Sum(r => (long)r.Size);
                found.Add(new Detection
                {
                    Name = "Mapped PE image with a wiped DOS header",
                    Severity = jit ? Severity.Low : Severity.Medium,
                    Confidence = jit ? 0.35 : 0.60,
                    Category = "manual_map", Subject = proc.Name,
                    Key = $"manual_map:{pid}:{proc.Name.ToLowerInvariant()}", Mitre = "T1055.002",
                    Description = $"{proc.Name} (pid {pid}) holds {peStripped.Count} unbacked " +
                                  $"executable region(s) totalling {total / 1024} KiB with no 'MZ' at the " +
                                  "base but a valid PE signature and machine type inside the first page. " +
                                  "That combination is what a manually mapped image looks like after its " +
                                  "DOS header has been zeroed to defeat header scanning. JIT-generated code " +
                                  "does not contain a PE signature at all, so this is a narrower observation " +
                                  "than plain unbacked memory — but it is weaker evidence than an intact header and is scored accordingly." +
                                  (jit ? " This process is a JIT runtime, which lowers it further." : "")
                }.Ev("pid", pid).Ev("process", proc.Name).Ev("path", proc.Exe)
                 .Ev("region_count", peStripped.Count).Ev("total_bytes", total)
                 .Ev("addresses", string.Join(", ", peStripped.Take(8).Select(r => "0x" + r.Base.ToString("x"))))
                 .Ev("signature_status", HostFacts.Signature(proc.Exe).Status));
            }
            else if (big.Count >= 3 && !jit)
            {
                // Observational only: executable private memory without a PE header is also how JIT
                // code looks, so it is reported at low confidence and skipped for JIT hosts.
                ulong total = (ulong)big.Sum(r => (long)r.Size);
                // Needs at least three large unbacked regions in a non-JIT process. The total here
                // covers all large regions, including those beyond the 24 that were probed.
                found.Add(new Detection
                {
                    Name = "Unbacked executable memory (no PE header found)",
                    Severity = Severity.Low, Confidence = 0.30, Category = "unbacked_memory", Subject = proc.Name,
                    Key = $"unbacked_memory:{pid}:{proc.Name.ToLowerInvariant()}",
                    Description = $"{proc.Name} (pid {pid}) holds {big.Count} private executable " +
                                  $"region(s) totalling {total / 1024} KiB with no backing file and no " +
                                  "PE header at the region base. This is the normal footprint of " +
                                  "JIT-compiled code and runtime-generated stubs; it is reported only " +
                                  "so it can corroborate a stronger finding in the same process."
                }.Ev("pid", pid).Ev("process", proc.Name).Ev("path", proc.Exe)
                 .Ev("region_count", big.Count).Ev("total_bytes", total));
            }

            // Runs independently of the PE branches above, so a process can get both a region
            // finding and an RWX finding. With Count at least 2, rwx.Max always has an element.
            if (rwx.Count >= 2 && !jit)
            {
                found.Add(new Detection
                {
                    Name = "RWX (writable and executable) private memory", Severity = Severity.Low,
                    Confidence = 0.30, Category = "rwx_memory", Subject = proc.Name,
                    Key = $"rwx_memory:{pid}:{proc.Name.ToLowerInvariant()}", Mitre = "T1055",
                    Description = $"{proc.Name} (pid {pid}) holds {rwx.Count} region(s) mapped " +
                                  "PAGE_EXECUTE_READWRITE. Compiled code never needs to be writable and " +
                                  "executable simultaneously; self-modifying code, packers and shellcode " +
                                  "loaders do. JIT engines also do this, which is why known runtimes are " +
                                  "excluded from this check."
                }.Ev("pid", pid).Ev("process", proc.Name).Ev("rwx_regions", rwx.Count)
                 .Ev("largest_bytes", rwx.Max(r => r.Size))
                 .Ev("addresses", string.Join(", ", rwx.Take(8).Select(r => "0x" + r.Base.ToString("x")))));
            }
        }
        if (found.Count == 0) Clean("Manual-map / shellcode region analysis", $"{_regions.Count} address spaces reviewed");
        return found;
    }

    private IEnumerable<Detection> StageThreads()
    {
        var found = new List<Detection>();
        var byPid = HostFacts.Processes.ToDictionary(p => p.Pid);
        // Snapshots the pids that were successfully walked; only those processes are checked for
        // thread origins.
        var pids = _regions.Keys.ToList();
        for (int i = 0; i < pids.Count; i++)
        {
            Tick((double)i / Math.Max(pids.Count, 1), "");
            int pid = pids[i];
            if (!byPid.TryGetValue(pid, out var proc)) continue;
            bool jit = Knowledge.JitHosts.Contains(proc.Name);

            // Only image-backed regions count as legitimate thread origins.
            var images = _regions[pid].Where(r => r.ImageBacked)
                                      .Select(r => (Start: r.Base, End: r.Base + r.Size)).ToList();
            // With no image-backed regions there is nothing to compare start addresses against, so
            // the process is skipped instead of flagging every thread.
            if (images.Count == 0) continue;

            var orphans = new List<(int tid, ulong addr)>();
            try
            {
                // If the process has exited or cannot be opened, the catch skips it, along with
                // any orphans already collected for it.
                using var p = Process.GetProcessById(pid);
                foreach (ProcessThread t in p.Threads)
                {
                    // A null or zero start address means it could not be resolved, so it is
                    // neither trusted nor flagged.
                    ulong? start = NativeMethods.ThreadStartAddress(t.Id);
                    if (!start.HasValue || start.Value == 0) continue;
                    ulong a = start.Value;
                    // An address counts as an orphan only if it lies in no image range. For
                    // example, with one image spanning 0x1000 to 0x3000, an address of 0x3000 is
                    // an orphan.
                    if (!images.Any(m => a >= m.Start && a < m.End)) orphans.Add((t.Id, a));
                }
            }
            catch { continue; }

            // JIT runtimes need several unmatched start addresses before they are reported.
            if (orphans.Count == 0) continue;
            // JIT hosts need at least three orphans. A single orphan in such a process is never
            // reported.
            if (jit && orphans.Count < 3) continue;

            // For non-JIT processes, one orphan gives Medium severity and two or more give High;
            // JIT hosts are always Low.
            found.Add(new Detection
            {
                Name = "Thread entry point outside all mapped modules",
                Severity = jit ? Severity.Low : (orphans.Count > 1 ? Severity.High : Severity.Medium),
                Confidence = jit ? 0.30 : 0.55, Category = "thread_anomaly", Subject = proc.Name,
                Key = $"thread_anomaly:{proc.Pid}:{proc.Name.ToLowerInvariant()}", Mitre = "T1055.003",
                Description = $"{orphans.Count} thread(s) in {proc.Name} (pid {pid}) start at an " +
                              "address that belongs to no mapped image. Code executing there has no " +
                              "file on disk — the expected result of CreateRemoteThread into injected " +
                              "memory, or of a manually mapped module's entry point." +
                              (jit ? " This process is a JIT runtime and generates such threads in normal operation, so this is reported at low confidence to corroborate other findings rather than to stand on its own." : "")
            }.Ev("pid", pid).Ev("process", proc.Name).Ev("orphan_threads", orphans.Count)
             .Ev("entry_points", string.Join(", ", orphans.Take(8).Select(o => $"tid {o.tid} @ 0x{o.addr:x}"))));
        }
        if (found.Count == 0) Clean("Thread entry-point resolution", $"{pids.Count} processes checked");
        return found;
    }

    private IEnumerable<Detection> StageHooks()
    {
        var found = new List<Detection>();
        var hooked = new List<string>();
        int checkedStubs = 0;
        foreach (string stub in WatchedStubs)
        {
            // Reads the first eight bytes of the named ntdll export in this process. A null or
            // shorter-than-four result is skipped and not counted in checkedStubs.
            byte[]? head = NativeMethods.ReadLocalStub("ntdll.dll", stub, 8);
            if (head is null || head.Length < 4) continue;
            checkedStubs++;
            // On a mismatch, the entry shows up to six leading bytes as space-separated hex and a
            // label chosen by the first byte only.
            if (!head.Take(4).SequenceEqual(SyscallPrologue))
                hooked.Add($"{stub}: {BitConverter.ToString(head.Take(6).ToArray()).Replace('-', ' ')} " +
                           $"({head[0] switch { 0xE9 => "jmp rel32", 0xE8 => "call rel32", 0xFF => "jmp/call m64", 0x68 => "push imm32 (ret trampoline)", 0xCC => "int3 breakpoint", _ => $"unexpected byte 0x{head[0]:x2}" }})");
        }
        // All hooked stubs are folded into one detection, so a single hooked stub and twelve
        // hooked stubs produce the same detection name and severity.
        if (hooked.Count > 0)
            found.Add(new Detection
            {
                Name = "Inline hooks on ntdll syscall stubs", Severity = Severity.Medium, Confidence = 0.70,
                Category = "inline_hook", Subject = "ntdll.dll", Mitre = "T1562.001",
                Description = $"{hooked.Count} of {checkedStubs} inspected ntdll stubs do not begin " +
                              "with the canonical x64 prologue 4C 8B D1 B8; they start with a redirect instead. " +
                              "Endpoint security, sandboxes, overlay/capture software and anti-cheat clients all " +
                              "do this legitimately — the hook itself does not identify who installed it. " +
                              "Scope: this was observed inside the scanner's own process, so it says nothing " +
                              "about whether the game process is hooked."
            }.Ev("hooked_functions", string.Join("; ", hooked)).Ev("stubs_checked", checkedStubs)
             .Ev("scope", "scanner process only"));
        else Clean("ntdll syscall stub integrity", $"{checkedStubs} stubs match canonical prologue " +
                                                   "in the scanner's own process (other processes were not inspected)");
        return found;
    }

    private IEnumerable<Detection> StagePhantomModules()
    {
        var found = new List<Detection>();
        var byPid = HostFacts.Processes.ToDictionary(p => p.Pid);
        // Invert: module path -> host processes, verified once rather than per process.
        var missing = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Counts every mapping visited, including the same path in many processes, so it can
        // exceed the number of distinct paths.
        int checkedPaths = 0;
        foreach (var (pid, paths) in HostFacts.ModulesByPid)
        {
            foreach (string path in paths)
            {
                checkedPaths++;
                // A path that exists, or whose check throws, is skipped. Only a definite false
                // from File.Exists marks it missing.
                try { if (File.Exists(path)) continue; } catch { continue; }
                // A pid absent from the process list is still recorded, under the owner name "?".
                string owner = byPid.TryGetValue(pid, out var p) ? p.Name : "?";
                if (!missing.TryGetValue(path, out var hosts)) missing[path] = hosts = new();
                hosts.Add($"{owner}({pid})");
            }
        }
        // Emits one detection per missing path. The description names at most five hosts, while
        // the host_processes evidence lists all of them.
        foreach (var (path, hosts) in missing)
            found.Add(new Detection
            {
                Name = "Loaded module whose file is missing from disk", Severity = Severity.High,
                Confidence = 0.60, Category = "phantom_module", Subject = Path.GetFileName(path),
                Key = "phantom_module:" + path.ToLowerInvariant(), Mitre = "T1070.004",
                Description = $"{Path.GetFileName(path)} is mapped into {string.Join(", ", hosts.Take(5))} but {path} " +
                              "no longer exists. Deleting a module after it loads keeps the code running while " +
                              "removing it from any on-disk scan. Uninstallers and self-updating software also " +
                              "produce this transiently."
            }.Ev("module_path", path).Ev("host_processes", string.Join(", ", hosts)));
        // Clean reports the number of mappings checked, not the number of distinct files.
        if (found.Count == 0) Clean("Module backing-file verification", $"{checkedPaths} mappings verified on disk");
        return found;
    }
}
