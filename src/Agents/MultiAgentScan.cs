using System.Threading;

namespace Bralaria.Agents
{
    /// <summary>
    /// Multi-agent scan coordinator. <see cref="RunAsync"/> prepares the deep scan, launches the
    /// four HexEngines in parallel (each adding its live detections to <see cref="RawDetections"/>),
    /// then lets Novacs AI collect, merge, deduplicate, analyze, and render the verdict over the
    /// combined detection lists. Progress is exposed per agent in <see cref="Agents"/>.
    /// </summary>
    internal static class MultiAgentScan
    {
        /// <summary>
        /// Gate guards RawDetections, CleanChecks and Notes, which the four scanner threads append
        /// to in parallel; every read of those lists goes through it too.
        /// </summary>
        private static readonly object Gate = new();

        /// <summary>Agent monitoring table; index 0-3 are HexEngines, index 4 is Novacs AI.</summary>
        internal static AgentProgress[] Agents { get; private set; } = CreateAgents();

        /// <summary>Per-engine one-line summaries; null until its detection list is ready.</summary>
        internal static string[] AgentSummaries { get; private set; } = new string[4];

        /// <summary>Cancellation token of the current run.</summary>
        internal static CancellationToken Cancel { get; private set; } = CancellationToken.None;

        /// <summary>Every detection reported by the HexEngines (merged and deduplicated by Novacs AI).</summary>
        internal static List<Detection> RawDetections { get; } = new();
        /// <summary>Specialty areas the HexEngines verified clean or could not cover.</summary>
        internal static List<CleanCheck> CleanChecks { get; } = new();
        /// <summary>Agent notes rendered into the Agent Diagnostics section.</summary>
        internal static List<string> Notes { get; } = new();
        /// <summary>The unified assessment once Novacs AI has analyzed the scan (null until then).</summary>
        internal static Assessment Result { get; private set; }
        /// <summary>Wall-clock total for the multi-agent run.</summary>
        internal static TimeSpan Duration { get; private set; }
        /// <summary>
        /// Error counts as finished so that one failed agent cannot keep the run incomplete.
        /// </summary>
        internal static bool Complete => Agents.All(a => a.State is AgentState.Completed or AgentState.Error);
        /// <summary>Mean per-agent progress across all five agents (0-100).</summary>
        internal static double OverallPercent => Agents.Length == 0 ? 0 : Agents.Average(a => a.Percent);
        internal static int TotalDetections { get { lock (Gate) return RawDetections.Count; } }

        /// <summary>Awaited before the HexEngines are started.</summary>
        internal static Func<Task> PrepareDeepScan { get; set; }

        /// <summary>Run one deep-registry pass (1-4) and invoke its progress callback on that thread.</summary>
        internal static Action<int, Action<double, string>> DeepPhaseRunner { get; set; }

        /// <summary>
        /// Finding count for the exact deep-registry pass, read while that pass is still running.
        /// </summary>
        internal static Func<int, int> DeepPhaseCount { get; set; }

        /// <summary>Snapshot final deep-registry findings at the analysis boundary.</summary>
        internal static Func<IEnumerable<Detection>> DeepFindingsForAnalysis { get; set; }

        /// <summary>Invoked once all HexEngines have finished.</summary>
        internal static Action DeepScanFinished { get; set; }

        /// <summary>
        /// Returns a copy made under Gate so callers can enumerate it while scanners are still
        /// adding notes.
        /// </summary>
        internal static List<string> NotesSnapshot()
        {
            lock (Gate) return new List<string>(Notes);
        }

        internal static void Reset()
        {
            lock (Gate)
            {
                Agents = CreateAgents();
                AgentSummaries = new string[4];
                RawDetections.Clear();
                CleanChecks.Clear();
                Notes.Clear();
                Result = null;
                Duration = TimeSpan.Zero;
                HostFacts.Reset();
            }
        }

        internal static async Task RunAsync(CancellationToken cancel = default)
        {
            // Reset replaces the Agents array with new objects, so it must run before Agents[4]
            // and Agents[i] are read; a reference taken earlier would update a discarded entry.
            Reset();
            Cancel = cancel;
            var started = DateTime.UtcNow;
            ScannerAgent[] scanners = [new ProcessAgent(), new PersistenceAgent(), new MemoryAgent(), new EnvironmentAgent()];
            var aiProgress = Agents[4];
            var scannerTasks = new List<Task>();

            // Host facts and deep-scan preparation complete before the HexEngines run.
            await Task.WhenAll(Task.Run(HostFacts.Prewarm), PrepareDeepScan?.Invoke() ?? Task.CompletedTask).ConfigureAwait(false);

            for (int i = 0; i < scanners.Length; i++)
            {
                var agent = scanners[i];
                var progress = Agents[i];
                // The index is copied into per-iteration locals because the lambda below runs
                // later on another thread; capturing the shared loop variable i would let every
                // task see its final value. HexEngine at index 0 runs deep pass 1, index 3 runs
                // pass 4.
                int phase = i + 1;
                progress.Focus = agent.Focus;
                scannerTasks.Add(Task.Run(() => RunScanner(agent, progress, phase)));
            }

            // Queue until all four HexEngines finish their parallel detection work, then aggregate.
            var watcher = Task.Run(() => WatchQueue(aiProgress));

            await Task.WhenAll(scannerTasks).ConfigureAwait(false);
            await watcher.ConfigureAwait(false);
            DeepScanFinished?.Invoke();

            // A cancelled run throws here, after every engine has stopped and DeepScanFinished has
            // fired, so no analysis runs and Duration stays zero.
            cancel.ThrowIfCancellationRequested();
            await Task.Run(() => RunAnalysis(aiProgress)).ConfigureAwait(false);

            Duration = DateTime.UtcNow - started;
        }

        /// <summary>
        /// Holds Novacs AI at Pending and 0% while any engine is Pending or Running, refreshing its
        /// status about every 120 ms.
        /// </summary>
        private static void WatchQueue(AgentProgress progress)
        {
            var engines = Agents.Take(4).ToArray();
            while (engines.Any(a => a.State is AgentState.Pending or AgentState.Running))
            {
                int done = engines.Count(a => a.State is AgentState.Completed or AgentState.Error);
                progress.State = AgentState.Pending;
                progress.Percent = 0;
                progress.Stage = $"queued — waiting for 4 HexEngines ({done}/4 complete)";
                lock (Gate) progress.Detections = RawDetections.Count;
                Thread.Sleep(120);
            }
            progress.Stage = "all HexEngines complete — collecting detection lists";
        }

        /// <summary>
        /// Every exception is caught, so a failing engine marks only its own row Error and the
        /// awaited task never faults. With a deep pass, progress is split 0-50 for the deep pass
        /// and 50-100 for live checks; live progress 40 gives 50 + 40 × 0.5 = 70.
        /// </summary>
        private static void RunScanner(ScannerAgent agent, AgentProgress progress, int phase)
        {
            progress.State = AgentState.Running;
            progress.StartedAt = DateTime.UtcNow;
            int specialty = 0;
            try
            {
                bool hasDeepPhase = DeepPhaseRunner is not null;
                int deep = 0;
                string deepFailure = "";

                if (hasDeepPhase)
                {
                    try
                    {
                        DeepPhaseRunner(phase, (percent, stage) =>
                        {
                            progress.Percent = percent * 0.5;
                            progress.Stage = "deep scan: " + stage;
                            if (DeepPhaseCount is not null)
                                progress.Detections = DeepPhaseCount(phase);
                        });
                    }
                    catch (Exception deepFailureException)
                    {
                        // A failed deep pass must be reported as incomplete instead of
                        // silently looking like a finished scan. Record the exception type
                        // and message; never tear down the process.
                        deepFailure = deepFailureException.GetType().Name + ": " + deepFailureException.Message;
                        lock (Gate) Notes.Add($"HexEngine #{phase}: deep scan did not complete ({deepFailure}). Its file coverage is incomplete; absence of file findings from this phase is not a clean result.");
                    }

                    // The count is read even after a failed deep pass, so partial deep findings
                    // still appear in the summary.
                    deep = DeepPhaseCount?.Invoke(phase) ?? 0;
                    progress.Detections = deep;
                }

                double baseline = hasDeepPhase ? 50 : 0;
                double span = hasDeepPhase ? .5 : 1;
                agent.Run((percent, stage) =>
                {
                    progress.Percent = baseline + percent * span;
                    progress.Stage = stage;
                },
                detection =>
                {
                    lock (Gate) RawDetections.Add(detection);
                    specialty++;
                    progress.Detections++;
                },
                Cancel);

                lock (Gate)
                {
                    CleanChecks.AddRange(agent.CleanChecks);
                    Notes.AddRange(agent.Notes.Select(n => $"{agent.Name}: {n}"));
                }
                AgentSummaries[phase - 1] = (hasDeepPhase
                    ? $"detection list ready — {deep} deep-scan finding(s) + {specialty} live-system detection(s)"
                    : $"detection list ready — {specialty} live-system detection(s)")
                    + (deepFailure.Length > 0 ? "  [deep scan incomplete: " + deepFailure + "]" : "");
                // On cancellation Percent and Stage stay where the run stopped, but the state is
                // still Completed so the watcher can finish.
                if (!Cancel.IsCancellationRequested)
                {
                    progress.Percent = 100;
                    progress.Stage = "complete";
                }
                progress.State = AgentState.Completed;
            }
            catch (Exception ex)
            {
                AgentSummaries[phase - 1] = "incomplete — " + ex.GetType().Name + ": " + ex.Message;
                progress.Error = ex.GetType().Name + ": " + ex.Message;
                progress.State = AgentState.Error;
            }
            finally
            {
                progress.FinishedAt = DateTime.UtcNow;
            }
        }

        private static void RunAnalysis(AgentProgress progress)
        {
            try
            {
                progress.State = AgentState.Running;
                progress.StartedAt = DateTime.UtcNow;
                List<Detection> findings;
                // The copy is taken under Gate; deep-registry findings are appended afterwards and
                // never enter RawDetections, so TotalDetections excludes them.
                lock (Gate) findings = RawDetections.ToList();
                // Deep-registry findings are kept outside the engine lists; include that
                // final list in the analysis.
                if (DeepFindingsForAnalysis is not null)
                    findings.AddRange(DeepFindingsForAnalysis());
                progress.Detections = findings.Count;
                var ai = new AnalysisAgent();
                Result = ai.Analyze(findings, (percent, stage) =>
                {
                    progress.Percent = percent;
                    progress.Stage = stage;
                });
                progress.Percent = 100;
                progress.Stage = "complete";
                progress.State = AgentState.Completed;
            }
            catch (Exception ex)
            {
                progress.Error = ex.GetType().Name + ": " + ex.Message;
                progress.State = AgentState.Error;
            }
            finally
            {
                progress.FinishedAt = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Index is 1-based while array positions are 0-based; the first four entries must stay in
        /// the same order as the scanners array in RunAsync.
        /// </summary>
        private static AgentProgress[] CreateAgents() =>
        [
            new AgentProgress { Index = 1, Title = "HexEngine #1", Focus = "deep file scan · process identity, module provenance, lineage" },
            new AgentProgress { Index = 2, Title = "HexEngine #2", Focus = "processes, registry, installed programs · drivers, services, autoruns" },
            new AgentProgress { Index = 3, Title = "HexEngine #3", Focus = "histories, recycle bin, prefetch · memory regions, hooks, threads" },
            new AgentProgress { Index = 4, Title = "HexEngine #4", Focus = "network, event logs, hardware · overlays, virtualization" },
            new AgentProgress { Index = 5, Title = "Novacs AI", Focus = "collect, merge, deduplicate, analyze, verdict" },
        ];
    }
}
