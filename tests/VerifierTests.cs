/*
 * Re-checks single-detection findings through Verifier.Verify and asserts the resulting state.
 * File categories follow whether their path exists, a process category follows whether its pid is
 * alive, and findings with nothing to re-observe come back NotVerifiable.
 */
using System.Diagnostics;
using Bralaria.Agents;

namespace NovaScanner.Tests;

[Collection("temp folder")]
public class VerifierTests
{
    /// <summary>
    /// Each evidence pair goes through Ev, so values reach the Verifier as invariant-culture
    /// strings, just as scanner detections would.
    /// </summary>
    static Finding Verified(string category, params (string Key, object Value)[] evidence)
    {
        var detection = new Detection { Category = category };
        foreach (var (key, value) in evidence) detection.Ev(key, value);
        var finding = new Finding { Category = category, Detections = { detection } };
        Verifier.Verify(finding);
        return finding;
    }

    [Fact]
    public void FileFindingsFollowTheFileOnDisk()
    {
        // GetTempFileName creates the file, so the path exists until the finally block deletes it.
        string path = Path.GetTempFileName();
        try
        {
            Assert.Equal(VerificationState.Confirmed, Verified("startup_item", ("path", path)).Verification);
            // scheduled tasks record their binary under "execute", not "path"
            Assert.Equal(VerificationState.Confirmed, Verified("scheduled_task", ("execute", path)).Verification);
        }
        finally { File.Delete(path); }
        // This runs after the delete, so the recorded path is gone.
        Assert.Equal(VerificationState.Unconfirmed, Verified("autorun", ("resolved_path", path)).Verification);
        Assert.Equal(VerificationState.NotVerifiable, Verified("file_scan").Verification);
        // a phantom module is confirmed by its file staying gone
        Assert.Equal(VerificationState.Confirmed, Verified("phantom_module", ("module_path", path)).Verification);
    }

    [Fact]
    public void ProcessThatExitedRefutesItsFinding()
    {
        // The test waits for the process to exit so its pid refers to a process that is no longer
        // running.
        using var process = Process.Start(new ProcessStartInfo("dotnet", "--version") { UseShellExecute = false })!;
        process.WaitForExit();

        var finding = Verified("dual_use", ("pid", process.Id));

        Assert.Equal(VerificationState.Unconfirmed, finding.Verification);
        Assert.Contains(process.Id.ToString(), finding.VerificationNote);
    }

    [Fact]
    public void NothingToReobserveIsNotVerifiable()
    {
        Assert.Equal(VerificationState.NotVerifiable, Verified("code_integrity", ("flag", "testsigning")).Verification);
        Assert.Equal(VerificationState.NotVerifiable, Verified("masquerade").Verification);   // no pid recorded

        // This finding has no detections at all, so there is no evidence for the re-check to read.
        var empty = new Finding { Category = "autorun" };
        Verifier.Verify(empty);
        Assert.Equal(VerificationState.NotVerifiable, empty.Verification);
        Assert.StartsWith("Re-check could not run", empty.VerificationNote);
    }
}
