/*
 * Drives AnalysisAgent.Analyze through the real Verifier and Knowledge tables with a no-op
 * progress callback. The tests pin the grouping key, which detection heads a merged finding, the
 * summary counts, the verdict thresholds, and the exclusion of Unconfirmed findings from the
 * verdict.
 */
using Bralaria.Agents;

namespace NovaScanner.Tests;

public class AnalysisAgentTests
{
    // "hwid" describes configuration, so Verifier leaves it NotVerifiable and it always counts.
    static Detection Config(Severity severity, double confidence, string subject = "smbios", string key = "") =>
        new() { Name = $"{severity} {confidence}", Category = "hwid", Subject = subject, Key = key, Severity = severity, Confidence = confidence };

    static Assessment Analyze(params Detection[] detections) => new AnalysisAgent().Analyze(detections.ToList(), (_, _) => { });

    [Fact]
    public void DetectionsMergeByKeyElseByCategoryAndSubject()
    {
        // The two "hwid:one" detections share a key, "SMBIOS" and "smbios" both lower to
        // "hwid:smbios", and "disk" stands alone, which gives three findings.
        var result = Analyze(
            Config(Severity.Low, 0.9, "a", key: "hwid:one"),
            Config(Severity.High, 0.4, "b", key: "hwid:one"),
            Config(Severity.Medium, 0.5, "SMBIOS"),
            Config(Severity.Medium, 0.6, "smbios"),
            Config(Severity.Medium, 0.6, "disk"));

        Assert.Equal(3, result.Findings.Count);
        // This finding comes first because High is the top severity after the final sort.
        var byKey = result.Findings[0];
        Assert.Equal(Severity.High, byKey.Severity);
        // Confidence is the group maximum (0.9, from the Low detection), while severity, subject
        // and title come from the head, which is High 0.4.
        Assert.Equal(0.9, byKey.Confidence);
        Assert.Equal("b", byKey.Subject);
        Assert.Equal("High 0.4", byKey.Title);
        Assert.Equal(2, byKey.Detections.Count);
        var bySubject = Assert.Single(result.Findings, f => f.Detections.Count == 2 && f != byKey);
        // Both detections are Medium, so the tie is broken by confidence and 0.6 leads.
        Assert.Equal(0.6, bySubject.Detections[0].Confidence);
        Assert.Equal(Knowledge.ResearchNotes["hwid"], bySubject.ResearchNote);
        Assert.Contains("3 finding(s)", result.Summary);
        Assert.Contains("5 detection(s)", result.Summary);
    }

    [Theory]
    [InlineData(null, 0.0, Verdict.Benign)]
    [InlineData(Severity.Info, 0.9, Verdict.LikelyLegitimate)]
    [InlineData(Severity.Low, 0.9, Verdict.LikelyLegitimate)]
    [InlineData(Severity.Medium, 0.9, Verdict.Inconclusive)]
    [InlineData(Severity.High, 0.69, Verdict.Suspicious)]
    [InlineData(Severity.Critical, 0.7, Verdict.LikelyCheat)]
    public void VerdictFollowsTheStrongestCountedFinding(Severity? severity, double confidence, Verdict expected)
    {
        // The extra Info finding never counts toward the verdict. The null row passes no
        // detections at all, which is what yields Benign.
        var detections = severity is { } s ? new[] { Config(s, confidence), Config(Severity.Info, 1, "other") } : Array.Empty<Detection>();
        Assert.Equal(expected, Analyze(detections).Verdict);
    }

    [Fact]
    public void UnconfirmedFindingIsLeftOutOfTheVerdict()
    {
        var gone = new Detection
        {
            Name = "staged loader", Category = "suspicious_filename", Subject = "aimbot.exe",
            Severity = Severity.Critical, Confidence = 0.95,
        }.Ev("path", Path.Combine(Path.GetTempPath(), $"gone_{Guid.NewGuid():N}.exe"));

        // The file was never created, so the Critical finding is Unconfirmed and skipped, leaving
        // the Low finding to set the verdict.
        var result = Analyze(gone, Config(Severity.Low, 0.3));

        Assert.Equal(VerificationState.Unconfirmed, result.Findings[0].Verification);
        Assert.Equal(Verdict.LikelyLegitimate, result.Verdict);
    }
}
