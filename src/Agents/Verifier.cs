using System.Diagnostics;
using System.IO;

namespace Bralaria.Agents;

/// <summary>
/// Second-pass re-observation of finished findings.
///
/// <para>Each category maps to its primary evidence keys, and the artifact they name is
/// looked at again:</para>
/// <list type="bullet">
///   <item><c>manual_map</c> / <c>rwx_memory</c> / <c>unbacked_memory</c> — re-read the
///   process's address space; for a mapped image the regions' first pages must still hold a PE
///   header, intact or with its DOS header wiped.</item>
///   <item><c>thread_anomaly</c> — thread start addresses must still land outside every
///   mapped module.</item>
///   <item><c>foreign_module</c> — re-verify the file's signature; it must still fail.</item>
///   <item><c>phantom_module</c> — the backing file must still be absent.</item>
///   <item><c>overlay</c> — the layered always-on-top window must still be there.</item>
///   <item>Process findings — the process must still run from the recorded image.</item>
///   <item>File findings — the binary must still exist.</item>
/// </list>
///
/// <para>Findings that describe system configuration rather than a live artifact are
/// reported <c>NotVerifiable</c>.</para>
/// </summary>
internal static class Verifier
{
    /// <summary>
    /// Writes the outcome onto the finding itself. Any exception from the checks, including one
    /// from an empty Detections list, ends as NotVerifiable.
    /// </summary>
    internal static void Verify(Finding finding)
    {
        try
        {
            var (state, note) = Check(finding);
            finding.Verification = state;
            finding.VerificationNote = note;
        }
        catch (Exception ex)
        {
            // A verifier fault must never be able to take the investigation down — it is an
            // optional second opinion, and the default on any uncertainty is deliberately
            // "unverifiable", never "refuted".
            finding.Verification = VerificationState.NotVerifiable;
            finding.VerificationNote = $"Re-check could not run ({ex.GetType().Name}).";
        }
    }

    private static (VerificationState State, string Note) Check(Finding finding)
    {
        // Only the first detection's evidence is consulted. The dictionary is the finding's own,
        // so checks that write into it change the recorded evidence.
        var ev = finding.Detections[0].Evidence;

        // Categories match case-insensitively. Any category not listed falls to NotVerifiable.
        switch (finding.Category.ToLowerInvariant())
        {
            case "manual_map":
            case "rwx_memory":
            case "unbacked_memory":
                return VerifyMemory(finding, ev);
            case "thread_anomaly":
                return VerifyThread(ev);
            case "foreign_module":
                return VerifyModule(ev);
            case "phantom_module":
                return VerifyPhantom(ev);
            case "overlay":
                return VerifyOverlay(ev);
            case "masquerade":
            case "handle_outlier":
            case "unsigned_process":
            case "dual_use":
            case "suspicious_launch":
                return VerifyProcess(ev);
            case "unsigned_driver":
            case "vulnerable_driver":
            case "service_persistence":
            case "suspicious_filename":
            case "startup_item":
            case "file_scan":
                return VerifyFileOnDisk(ev, "path", "module_path");
            case "scheduled_task":
                return VerifyFileOnDisk(ev, "execute");
            case "autorun":
                return VerifyFileOnDisk(ev, "resolved_path");
            default:
                return (VerificationState.NotVerifiable,
                    "This finding class describes system configuration rather than a live artifact, so there is nothing to re-observe.");
        }
    }

    /// <summary>
    /// A missing or unparsable pid yields 0, which every caller treats as "no process recorded".
    /// </summary>
    private static int Pid(Dictionary<string, string> evidence)
        => int.TryParse(evidence.GetValueOrDefault("pid"), out var p) ? p : 0;

    // ---------------------------------------------------------------------
    private static (VerificationState, string) VerifyMemory(Finding finding, Dictionary<string, string> evidence)
    {
        var pid = Pid(evidence);
        if (pid == 0) return (VerificationState.NotVerifiable, "No process id recorded.");
        // If the process is gone the result is Unconfirmed. If it refuses the query the result is
        // NotVerifiable. Only a live process goes on to the memory read.
        if (!ProcessAlive(pid, out var state, out var reason)) return (state, reason);

        var regions = NativeMethods.QueryMemoryRegions(pid, 6000);
        if (regions is null)
            return (VerificationState.NotVerifiable,
                $"Process {pid} could not be reopened for a second read, so the region could not be re-observed.");

        // Only private executable regions at or above the agent's size threshold count, the same
        // filter the original report used.
        var exec = regions.Where(r => r.Executable && r.Private && r.Size >= MemoryAgent.LargeRegion).ToList();
        if (exec.Count == 0)
            return (VerificationState.Unconfirmed,
                "On re-inspection the process no longer holds private executable memory of the reported size — the original observation did not reproduce.");

        // rwx_memory and unbacked_memory are confirmed by these regions existing at all. Only
        // manual_map also needs a header in a region's first page.
        if (finding.Category.Equals("manual_map", StringComparison.OrdinalIgnoreCase))
        {
            // The original observation was a PE header, intact or with its DOS header wiped, at the head of
            // unbacked private memory, so the faithful re-observation is the same read of each region's first page.
            var heads = NativeMethods.ReadRegionHeads(pid, exec.Take(24).Select(r => r.Base), MemoryAgent.PeProbeBytes);
            if (heads.Count == 0)
                return (VerificationState.NotVerifiable, "The address space could not be re-read on the second pass, so the mapped-image claim could be neither confirmed nor refuted. This is a coverage gap, not an absence of evidence.");

            // A single region holding either header form is enough to confirm.
            var still = heads.Count(h => NativeMethods.LooksLikePe(h.Value) || NativeMethods.LooksLikeStrippedPe(h.Value));
            return still == 0
                ? (VerificationState.Unconfirmed, "Private executable memory is still present, but a second read found no PE header in any region's first page — the mapped-image claim did not reproduce.")
                : (VerificationState.Confirmed, $"Re-read the address space: {still} region(s) still hold a PE header in unbacked private memory.");
        }

        return (VerificationState.Confirmed, $"Re-read the address space: {exec.Count} private executable region(s) still present.");
    }

    private static (VerificationState, string) VerifyThread(Dictionary<string, string> evidence)
    {
        var pid = Pid(evidence);
        if (pid == 0) return (VerificationState.NotVerifiable, "No process id recorded.");
        if (!ProcessAlive(pid, out var state, out var reason)) return (state, reason);

        var regions = NativeMethods.QueryMemoryRegions(pid, 6000);
        if (regions is null)
            return (VerificationState.NotVerifiable, $"Process {pid} could not be reopened, so thread origins were not re-resolved.");

        // Module ranges are half-open: Base is inside, Base + Size is not.
        var mapped = regions.Where(r => r.ImageBacked).Select(r => (r.Base, r.Base + r.Size)).ToList();
        // With no module ranges, every thread would count as outside. So an empty list is reported
        // as unreadable rather than as confirmation.
        if (mapped.Count == 0) return (VerificationState.NotVerifiable, "No image-backed regions readable on re-inspection.");

        var outside = 0;
        try
        {
            using var proc = Process.GetProcessById(pid);
            foreach (ProcessThread pt in proc.Threads)
            {
                var start = NativeMethods.ThreadStartAddress(pt.Id);
                // An unresolved or zero start address is skipped rather than counted as outside,
                // so it can never confirm on its own.
                if (start is null or 0) continue;
                var addr = start.Value;
                if (!mapped.Any(r => addr >= r.Item1 && addr < r.Item2)) outside++;
            }
        }
        catch
        {
            // Only a process that is gone refutes; a denied thread read is an opaque answer.
            return ProcessAlive(pid, out state, out reason)
                ? (VerificationState.NotVerifiable, $"Threads of process {pid} could not be re-read, so thread origins were not re-resolved.")
                : (state, reason);
        }

        // One thread starting outside every module is enough to confirm.
        return outside switch
        {
            <= 0 => (VerificationState.Unconfirmed, "On re-inspection every thread now starts inside a mapped module — the anomaly did not reproduce, which is consistent with a short-lived JIT or thread-pool artifact."),
            _ => (VerificationState.Confirmed, $"Re-resolved every thread entry point: {outside} still land outside all mapped modules."),
        };
    }

    private static (VerificationState, string) VerifyModule(Dictionary<string, string> evidence)
    {
        var path = evidence.GetValueOrDefault("module_path") ?? "";
        if (path.Length == 0) return (VerificationState.NotVerifiable, "No module path recorded.");
        if (!File.Exists(path))
            return (VerificationState.Unconfirmed, Path.GetFileName(path) + " is no longer on disk at the recorded path.");

        // Re-read rather than trust the original record. A finding whose entire basis is
        // "unsigned" is exactly the one that must not be left standing on a stale flag.
        if (NativeMethods.VerifyFileFull(path, out var detail) == 0)
        {
            // On a valid signature the shared evidence is overwritten, so later readers see the
            // corrected status and signer instead of the stale flag.
            var signer = HostFacts.ReadSignerName(path, detail);
            evidence["signature_status"] = "Valid";
            if (!string.IsNullOrEmpty(signer)) evidence["signer"] = signer;
            return (VerificationState.Unconfirmed,
                "File re-read from disk: " + Path.GetFileName(path) + " carries a valid Authenticode " +
                (string.IsNullOrEmpty(signer) ? "signature" : "signature from " + signer) +
                ", which contradicts the unsigned-module basis of this finding.");
        }

        // Any nonzero verification result counts as still failing.
        return (VerificationState.Confirmed, "File re-read from disk and still fails Authenticode verification.");
    }

    private static (VerificationState, string) VerifyPhantom(Dictionary<string, string> evidence)
    {
        var path = evidence.GetValueOrDefault("module_path") ?? "";
        if (path.Length == 0) return (VerificationState.NotVerifiable, "No module path recorded.");

        // The defining property of a phantom mapping is that the file is *gone*; if it still exists,
        // the mapping most likely caught an updater replacing the file between two snapshots.
        return File.Exists(path)
            ? (VerificationState.Unconfirmed, "The file exists on re-check — it was most likely mid-replacement during the scan (an updater), not deleted to hide resident code.")
            : (VerificationState.Confirmed, "Re-checked the path: the backing file is still absent while the module was mapped.");
    }

    private static (VerificationState, string) VerifyOverlay(Dictionary<string, string> evidence)
    {
        // There is no liveness check here. A process that has exited simply has no window, so it
        // ends Unconfirmed.
        var pid = Pid(evidence);
        if (pid == 0) return (VerificationState.NotVerifiable, "No process id recorded.");

        // The window must be visible and layered, plus either topmost or click-through. The first
        // match is enough.
        var window = NativeMethods.EnumerateWindows()
            .FirstOrDefault(w => w.Pid == pid && w.Visible && w.Layered && (w.TopMost || w.ClickThrough));
        return window is not null
            ? (VerificationState.Confirmed, $"Re-enumerated the desktop: the layered overlay window ({window.Width}x{window.Height}) is still present.")
            : (VerificationState.Unconfirmed, "The layered always-on-top window is no longer present — a transient surface, such as a splash screen or a tooltip.");
    }

    // ---------------------------------------------------------------------
    private static (VerificationState, string) VerifyProcess(Dictionary<string, string> evidence)
    {
        var pid = Pid(evidence);
        if (pid == 0) return (VerificationState.NotVerifiable, "No process id recorded.");
        if (!ProcessAlive(pid, out var state, out var reason)) return (state, reason);

        // Both sides are normalized and then compared case-insensitively, so differences in path
        // form alone never read as pid reuse.
        var wantPath = HostFacts.NormalizePath(evidence.GetValueOrDefault("path") ?? "");
        // With no recorded image path, liveness alone is the only check available.
        if (wantPath.Length == 0)
            return (VerificationState.Confirmed, $"Process {pid} is still running.");

        try
        {
            using var proc = Process.GetProcessById(pid);
            var now = HostFacts.NormalizePath(proc.MainModule?.FileName ?? "");
            // An empty current path cannot show reuse, so it falls through to Confirmed.
            if (now.Length > 0 && !now.Equals(wantPath, StringComparison.OrdinalIgnoreCase))
                return (VerificationState.Unconfirmed, $"Process {pid} is running a different image now ({now}) — the pid was reused.");
        }
        catch { /* protected process: the earlier liveness answer is the best we have */ }

        return (VerificationState.Confirmed, $"Process {pid} is still running from the recorded image.");
    }

    private static (VerificationState, string) VerifyFileOnDisk(Dictionary<string, string> evidence, params string[] keys)
    {
        // Keys are tried in order, and the first non-empty path decides. Later keys are not
        // consulted even if that file is missing. For example, with keys path and module_path, an
        // empty path means module_path is checked.
        foreach (var key in keys)
        {
            var path = HostFacts.NormalizePath(evidence.GetValueOrDefault(key) ?? "");
            if (path.Length == 0) continue;
            return File.Exists(path)
                ? (VerificationState.Confirmed, "Re-checked " + Path.GetFileName(path) + " on disk: still present.")
                : (VerificationState.Unconfirmed, "The referenced binary is no longer at " + path + ".");
        }
        return (VerificationState.NotVerifiable, "No file path recorded to re-check.");
    }

    /// <summary>
    /// Process-state tri-state. Only <see cref="Gone"/> is evidence against a finding; an
    /// opaque answer must never be upgraded into a refutation.
    /// </summary>
    private enum Liveness { Alive, Gone, Opaque }

    /// <summary>
    /// Only ArgumentException from the lookup is read as "gone". Every other lookup failure is
    /// Opaque.
    /// </summary>
    private static Liveness ProcessLiveness(int pid, out string reason)
    {
        Process proc;
        try
        {
            proc = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            reason = $"Process {pid} is no longer running, so the evidence could not be re-observed.";
            return Liveness.Gone;
        }
        catch (Exception)
        {
            reason = $"Process {pid} could not be queried on re-check.";
            return Liveness.Opaque;
        }

        // The process object is disposed on every path, including when HasExited throws.
        using (proc)
        {
            try
            {
                var gone = proc.HasExited;
                reason = gone ? $"Process {pid} has exited since the scanners observed it." : "";
                return gone ? Liveness.Gone : Liveness.Alive;
            }
            catch (Exception)
            {
                // "We could not look" is not "it has exited": a protected process that refuses the
                // query must not refute whatever a scanner had flagged in it.
                reason = $"Process {pid} is protected and refused the liveness query, so its state could not be independently confirmed either way.";
                return Liveness.Opaque;
            }
        }
    }

    /// <summary>
    /// Returns true only for Alive. Callers use state and reason only when it returns false.
    /// </summary>
    private static bool ProcessAlive(int pid, out VerificationState state, out string reason)
    {
        var liveness = ProcessLiveness(pid, out reason);
        // The Confirmed arm is reached only for Alive, and callers discard that value.
        state = liveness switch
        {
            Liveness.Gone   => VerificationState.Unconfirmed,
            Liveness.Opaque => VerificationState.NotVerifiable,
            _               => VerificationState.Confirmed,
        };
        return liveness == Liveness.Alive;
    }
}
