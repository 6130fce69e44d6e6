namespace Bralaria.Agents;

/// <summary>
/// Novacs AI: collects the HexEngines' detections, merges and deduplicates them into findings,
/// re-checks each with <see cref="Verifier"/>, explains it from <see cref="Knowledge.ResearchNotes"/>
/// and renders the verdict.
/// </summary>
internal sealed class AnalysisAgent
{
    internal Assessment Analyze(List<Detection> detections, Action<double, string> report)
    {
        report(0, "merging and deduplicating detections");
        // An empty Key falls back to lowercased category and subject, so "X:Foo" and "x:foo" merge
        // into one finding. Merge needs each group sorted strongest first, because its head
        // supplies the title and severity.
        var findings = detections
            .GroupBy(d => d.Key.Length > 0 ? d.Key : (d.Category + ":" + d.Subject).ToLowerInvariant())
            .Select(g => Merge(g.OrderByDescending(d => d.Severity).ThenByDescending(d => d.Confidence).ToList()))
            .ToList();

        for (int i = 0; i < findings.Count; i++)
        {
            // Re-checks cover progress 20 to 80. With 4 findings, item 2 reports 20 + 60*2/4 = 50.
            // With no findings the loop never runs, so there is no division by zero.
            report(20 + 60.0 * i / findings.Count, "re-checking " + findings[i].Title);
            Verifier.Verify(findings[i]);
        }

        report(80, "explaining findings");
        foreach (var f in findings)
            f.ResearchNote = Knowledge.ResearchNotes.GetValueOrDefault(f.Category) ?? "";

        report(90, "rendering verdict");
        // Sort again after verification, because Judge takes the first qualifying finding as the
        // strongest and depends on this order.
        findings = findings.OrderByDescending(f => f.Severity).ThenByDescending(f => f.Confidence).ToList();
        var verdict = Judge(findings);
        int confirmed = findings.Count(f => f.Verification == VerificationState.Confirmed);
        report(100, "verdict rendered");
        return new Assessment
        {
            Verdict = verdict,
            Findings = findings,
            Summary = $"Verdict: {verdict} — {findings.Count} finding(s) merged from {detections.Count} detection(s), {confirmed} confirmed on re-check.",
        };
    }

    // The group comes strongest first; its head names the finding.
    private static Finding Merge(List<Detection> group) => new()
    {
        Detections = group,
        Category = group[0].Category,
        Title = group[0].Name,
        Subject = group[0].Subject,
        Severity = group[0].Severity,
        Confidence = group.Max(d => d.Confidence),
    };

    // Findings arrive sorted strongest first. A re-check that did not reproduce counts against
    // the finding, so Unconfirmed findings do not weigh on the verdict.
    private static Verdict Judge(List<Finding> findings)
    {
        var strongest = findings.FirstOrDefault(f =>
            f.Verification != VerificationState.Unconfirmed && f.Severity > Severity.Info);
        // If no finding qualifies, the verdict is Benign only when nothing was found at all.
        // Findings that are all Info or all Unconfirmed give LikelyLegitimate.
        if (strongest is null) return findings.Count == 0 ? Verdict.Benign : Verdict.LikelyLegitimate;
        return strongest.Severity switch
        {
            Severity.Low => Verdict.LikelyLegitimate,
            Severity.Medium => Verdict.Inconclusive,
            _ => strongest.Confidence >= 0.7 ? Verdict.LikelyCheat : Verdict.Suspicious,
        };
    }
}
