using Bralaria.Agents;

namespace NovaScanner.Tests;

public class ScanTests
{
    [Fact]
    public async Task StagedCheatNamedExecutableReachesTheVerdictRechecked()
    {
        // PersistenceAgent's staging sweep reads the temp folder; this name carries a cheat-name hint.
        string path = Path.Combine(Path.GetTempPath(), $"aimbot_{Guid.NewGuid():N}.exe");
        File.WriteAllBytes(path, new byte[] { 0x4D, 0x5A });
        try
        {
            await MultiAgentScan.RunAsync();

            Assert.True(MultiAgentScan.Complete);
            Assert.All(MultiAgentScan.Agents, a => Assert.Equal(AgentState.Completed, a.State));
            var finding = Assert.Single(MultiAgentScan.Result.Findings,
                f => f.Detections[0].Evidence.GetValueOrDefault("path") == path);
            Assert.Equal("suspicious_filename", finding.Category);
            Assert.Equal(Severity.Medium, finding.Severity);
            Assert.Equal(VerificationState.Confirmed, finding.Verification);
            Assert.Equal(Knowledge.ResearchNotes["suspicious_filename"], finding.ResearchNote);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task StoppedScanLeavesNoAgentMarkedComplete()
    {
        await Assert.ThrowsAsync<OperationCanceledException>(() => MultiAgentScan.RunAsync(new CancellationToken(canceled: true)));

        Assert.All(MultiAgentScan.Agents.Take(4), a => Assert.NotEqual("complete", a.Stage));
    }
}
