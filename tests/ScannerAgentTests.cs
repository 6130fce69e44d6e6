/*
 * Checks ScannerAgent.Run against a two-stage subclass: a throwing stage must not stop the next
 * one, the test expects detections both returned and streamed and stamped with the agent's Name,
 * and it checks progress reports and cancellation notes.
 */
using Bralaria.Agents;

namespace NovaScanner.Tests;

public class ScannerAgentTests
{
    sealed class StagedAgent : ScannerAgent
    {
        internal override string Name => "TEST-1";
        internal override string Title => "Test";
        internal override string Focus => "stages";
        internal readonly List<string> Ran = new();

        /// <summary>
        /// With weights 1 and 3, the first stage covers a quarter of the total, which is why the
        /// test expects 25 beside "breaks".
        /// </summary>
        protected override List<Stage> BuildStages() => new()
        {
            new Stage { Label = "breaks", Weight = 1, Run = () => { Ran.Add("breaks"); throw new InvalidOperationException("boom"); } },
            new Stage { Label = "finds", Weight = 3, Run = () => { Ran.Add("finds"); return new[] { new Detection { Name = "hit" } }; } },
        };
    }

    [Fact]
    public void FailedStageIsNotedAndTheNextStillRuns()
    {
        var agent = new StagedAgent();
        var reports = new List<(double Percent, string Stage)>();
        var streamed = new List<Detection>();

        // The second callback receives each detection as it is found; Run's result is compared
        // with it.
        var found = agent.Run((p, s) => reports.Add((p, s)), streamed.Add);

        Assert.Equal(new[] { "breaks", "finds" }, agent.Ran);
        Assert.Contains(agent.Notes, n => n.Contains("'breaks' failed") && n.Contains("InvalidOperationException: boom"));
        var hit = Assert.Single(found);
        Assert.Same(hit, Assert.Single(streamed));
        Assert.Equal("TEST-1", hit.Scanner);
        Assert.Contains((25.0, "breaks"), reports);   // progress follows the stage weights
        Assert.Equal((100.0, "complete"), reports[^1]);
    }

    [Fact]
    public void CancelledRunNotesTheStageThatDidNotRun()
    {
        var agent = new StagedAgent();

        // An already-cancelled token should stop the run before any stage executes.
        agent.Run((_, _) => { }, _ => { }, new CancellationToken(canceled: true));

        Assert.Empty(agent.Ran);
        Assert.Contains(agent.Notes, n => n.Contains("cancelled before stage 'breaks'"));
    }
}
