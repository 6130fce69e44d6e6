using Bralaria.Agents;

namespace NovaScanner.Tests;

// The scan test points the temp folder elsewhere; the tests that write temp files share its collection, so they never overlap.
[Collection("temp folder")]
public class ScanTests
{
    [Fact]
    public async Task StagedCheatNamedExecutableReachesTheVerdictRechecked()
    {
        // As on Windows, the system temp path is the local app data Temp folder, with a trailing separator.
        string data = Directory.CreateTempSubdirectory().FullName;
        string temp = Directory.CreateDirectory(Path.Combine(data, "Temp")).FullName;
        // Environment variables are process-wide, so both are restored in the finally block for
        // the other tests.
        string? oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), oldTemp = Environment.GetEnvironmentVariable("TMPDIR");
        // On Unix, .NET resolves local app data from XDG_DATA_HOME and the temp path from TMPDIR.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("TMPDIR", temp + Path.DirectorySeparatorChar);
        // PersistenceAgent's staging sweep reads the temp folder; this name carries a cheat-name hint.
        string path = Path.Combine(temp, $"aimbot_{Guid.NewGuid():N}.exe");
        // The file stays on disk throughout the scan, which is why its re-check comes back
        // Confirmed.
        File.WriteAllBytes(path, new byte[] { 0x4D, 0x5A });
        try
        {
            await MultiAgentScan.RunAsync();

            Assert.True(MultiAgentScan.Complete);
            Assert.All(MultiAgentScan.Agents, a => Assert.Equal(AgentState.Completed, a.State));
            var finding = Assert.Single(MultiAgentScan.Result.Findings,
                f => f.Detections[0].Evidence.GetValueOrDefault("path") == path);
            Assert.Single(finding.Detections);   // the temp folder is swept once, not once per spelling
            Assert.Equal("suspicious_filename", finding.Category);
            Assert.Equal(Severity.Medium, finding.Severity);
            Assert.Equal(VerificationState.Confirmed, finding.Verification);
            Assert.Equal(Knowledge.ResearchNotes["suspicious_filename"], finding.ResearchNote);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
            Environment.SetEnvironmentVariable("TMPDIR", oldTemp);
            // This also removes the staged file, since it lives under data/Temp.
            Directory.Delete(data, true);
        }
    }

    [Fact]
    public async Task StoppedScanLeavesNoAgentMarkedComplete()
    {
        // The token is cancelled before the run starts.
        await Assert.ThrowsAsync<OperationCanceledException>(() => MultiAgentScan.RunAsync(new CancellationToken(canceled: true)));

        // Agents is static state. A run completed by the other test would still read "complete"
        // here unless the cancelled run resets it.
        Assert.All(MultiAgentScan.Agents.Take(4), a => Assert.NotEqual("complete", a.Stage));
    }
}
