namespace Bralaria.Agents;

/// <summary>
/// Framework for the scan agents. Each agent has one focus area, declares a list of stages with
/// relative weights, and reports 0-100 progress that is <b>derived from stage weights</b>.
/// </summary>
abstract class ScannerAgent
{
    internal abstract string Name { get; }       // SCAN-1, ...
    internal abstract string Title { get; }
    internal abstract string Focus { get; }

    protected void Clean(string check, string detail = "") =>
        CleanChecks.Add(new CleanCheck { Name = check, Scanner = Name, Detail = detail });

    protected void Note(string text) => Notes.Add(text);

    internal readonly List<CleanCheck> CleanChecks = new();
    internal readonly List<string> Notes = new();

    /// <summary>
    /// This is a no-op until Run installs the caller's reporter, so a Tick outside Run reports
    /// nothing.
    /// </summary>
    Action<double, string> _report = (_, _) => { };
    string _stageLabel = "";
    double _stageStart, _stageWeight, _totalWeight;

    internal sealed class Stage
    {
        public string Label = "";
        public double Weight = 1.0;
        public Func<IEnumerable<Detection>> Run = () => Array.Empty<Detection>();
    }

    protected abstract List<Stage> BuildStages();

    /// <summary>
    /// Runs every stage, emitting deterministic progress, and hands each detection to
    /// <paramref name="onDetection"/> the instant it exists (streaming, not post-scan dump).
    /// </summary>
    internal List<Detection> Run(Action<double, string> report, Action<Detection> onDetection, CancellationToken cancel = default)
    {
        _report = report;
        var all = new List<Detection>();
        var stages = BuildStages();
        _totalWeight = stages.Sum(s => s.Weight);
        // With no stages or all-zero weights the total becomes 1, so the division never hits zero
        // and progress simply jumps to 100 at the end.
        if (_totalWeight <= 0) _totalWeight = 1;
        double done = 0;

        foreach (var stage in stages)
        {
            // Cancellation is only checked between stages. A running stage is never interrupted.
            if (cancel.IsCancellationRequested)
            {
                Note($"cancelled before stage '{stage.Label}' — this check did not run");
                return all;
            }
            _stageStart = done;
            _stageWeight = stage.Weight;
            _stageLabel = stage.Label;
            report(done / _totalWeight * 100, stage.Label);
            try
            {
                foreach (var d in stage.Run() ?? Array.Empty<Detection>())
                {
                    d.Scanner = Name;
                    all.Add(d);
                    onDetection(d);
                }
            }
            catch (Exception ex)
            {
                // A throwing stage becomes a note and the scan continues. Detections it already
                // streamed stay in the result.
                Note($"stage '{stage.Label}' failed: {ex.GetType().Name}: {ex.Message}");
            }
            done += stage.Weight;
            report(done / _totalWeight * 100, stage.Label);
        }
        report(100, "complete");
        return all;
    }

    /// <summary>Report progress within the current stage (0..1).</summary>
    protected void Tick(double fraction, string detail = "")
    {
        if (_totalWeight <= 0) return;
        fraction = Math.Clamp(fraction, 0, 1);
        // With weights 1 and 3 the total is 4. Halfway through the second stage this reports (1 +
        // 3 × 0.5) / 4 × 100 = 62.5.
        double pct = (_stageStart + _stageWeight * fraction) / _totalWeight * 100.0;
        _report(pct, string.IsNullOrEmpty(detail) ? _stageLabel : _stageLabel + " — " + detail);
    }
}
