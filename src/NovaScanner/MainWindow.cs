/*
 * Builds a three-tab WPF window and drives one multi-agent scan from its Scan tab. Clicking Scan
 * starts MultiAgentScan.RunAsync with a fresh cancellation token, while a 150 ms timer repaints
 * each agent's progress from the shared MultiAgentScan state. On success the findings become grid
 * rows, the summary is shown and the orb is set to threat or success. Selecting a row looks up the
 * matching finding by index, so _rows must keep the order of Result.Findings. Stop cancels the
 * token, and the finally block re-enables Scan and fills the diagnostics text.
 */
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Bralaria.Agents;

namespace Bralaria;

/// <summary>
/// The program's window: the multi-agent scan with the Novacs AI orb, the runner game and the
/// sensitivity finder, each on its own tab.
/// </summary>
public class MainWindow : Window
{
    /// <summary>
    /// Good, Warn and Danger colour the Level column by threat level.
    /// </summary>
    static readonly Brush Ink = B(234, 234, 242), Backdrop = B(23, 18, 31),
        Good = B(83, 224, 141), Warn = B(255, 192, 97), Danger = B(255, 92, 122);

    readonly NovacsOrb _orb = new() { Width = 260 };
    readonly Button _scan = new() { Content = "Scan", Padding = new Thickness(18, 4, 18, 4) };
    readonly Button _stop = new() { Content = "Stop", Padding = new Thickness(18, 4, 18, 4), Margin = new Thickness(8, 0, 8, 0), IsEnabled = false };
    readonly CheckBox _voice = new() { Content = "Voice", Foreground = Ink, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _agents = new() { Foreground = Ink, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 10, 0, 6) };
    readonly ProgressBar _overall = new() { Height = 8, Maximum = 100 };
    readonly TextBlock _summary = new() { Foreground = Ink, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single };
    readonly TextBlock _research = new() { Foreground = Ink, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    readonly TextBlock _diagnostics = new() { Foreground = Ink, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas") };
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// Holds one row per finding, in the same order as Result.Findings, so a row's index here is
    /// also its finding's index.
    /// </summary>
    readonly List<ResultRow> _rows = new();
    /// <summary>
    /// Replaced at the start of each scan; it is null before the first scan, hence the
    /// null-conditional cancel on Stop.
    /// </summary>
    CancellationTokenSource? _cancel;

    /// <summary>
    /// WPF requires the UI thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main() => new Application().Run(new MainWindow());

    static SolidColorBrush B(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));

    public MainWindow()
    {
        Title = "Novacs Scanner";
        Width = 1180;
        Height = 780;
        Background = Backdrop;

        // The cell foreground binds to the row's LevelColor, so each Level cell takes its own
        // brush.
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Level",
            Binding = new Binding(nameof(ResultRow.Level)),
            CellStyle = new Style(typeof(DataGridCell)) { Setters = { new Setter(ForegroundProperty, new Binding(nameof(ResultRow.LevelColor))) } },
        });
        foreach (var column in new[] { nameof(ResultRow.Score), nameof(ResultRow.Name), nameof(ResultRow.Path), nameof(ResultRow.Reason) })
            _grid.Columns.Add(new DataGridTextColumn { Header = column, Binding = new Binding(column) });
        _grid.SelectionChanged += (_, _) =>
        {
            // Yields -1 when nothing is selected, for example after ItemsSource is cleared at the
            // start of a scan.
            int i = _grid.SelectedItem is ResultRow row ? _rows.IndexOf(row) : -1;
            _research.Text = i >= 0 && MultiAgentScan.Result is { } result ? result.Findings[i].ResearchNote : "";
        };

        _scan.Click += async (_, _) => await RunScanAsync();
        _stop.Click += (_, _) => _cancel?.Cancel();
        // The box shows what EnableVoiceAsync returns rather than the click itself, so it reflects
        // the orb's reported voice state.
        _voice.Click += async (_, _) => _voice.IsChecked = await _orb.EnableVoiceAsync(_voice.IsChecked == true);
        _timer.Tick += (_, _) => ShowProgress();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(_scan);
        buttons.Children.Add(_stop);
        buttons.Children.Add(_voice);
        var top = new StackPanel();
        top.Children.Add(buttons);
        top.Children.Add(_agents);
        top.Children.Add(_overall);
        top.Children.Add(_summary);
        var bottom = new StackPanel();
        bottom.Children.Add(_research);
        bottom.Children.Add(new Expander
        {
            Header = "Agent diagnostics",
            Foreground = Ink,
            Content = new ScrollViewer { MaxHeight = 220, Content = _diagnostics },
        });

        // A DockPanel's last child fills the remaining space, so _grid is added after top and
        // bottom to take the middle.
        var results = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        results.Children.Add(top);
        results.Children.Add(bottom);
        results.Children.Add(_grid);
        var scanTab = new DockPanel();
        // The orb docks right at its 260 width; results fill the rest.
        DockPanel.SetDock(_orb, Dock.Right);
        scanTab.Children.Add(_orb);
        scanTab.Children.Add(results);

        var dino = new DinoGame();
        var characters = new ComboBox { ItemsSource = new[] { "hexja", "dino", "robot", "cat", "astro" }, SelectedIndex = 0, Width = 120, Margin = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Left };
        characters.SelectionChanged += (_, _) => dino.SetCharacter((string)characters.SelectedItem);
        var runner = new DockPanel();
        DockPanel.SetDock(characters, Dock.Top);
        runner.Children.Add(characters);
        runner.Children.Add(dino);

        var tabs = new TabControl { Background = Backdrop };
        tabs.Items.Add(new TabItem { Header = "Scan", Content = scanTab });
        tabs.Items.Add(new TabItem { Header = "Runner", Content = runner });
        tabs.Items.Add(new TabItem { Header = "Sensitivity", Content = new SensFinder() });
        Content = tabs;
        // Paints the agent list once so it shows before any scan has run.
        ShowProgress();
    }

    async Task RunScanAsync()
    {
        _cancel = new CancellationTokenSource();
        _scan.IsEnabled = false;
        _stop.IsEnabled = true;
        // A List does not notify the grid of changes, so ItemsSource is cleared here and assigned
        // again after the rows are refilled.
        _grid.ItemsSource = null;
        _rows.Clear();
        _research.Text = _diagnostics.Text = "";
        _summary.Text = "Scanning…";
        _orb.ClearMessages();
        _orb.SetState(OrbState.Scanning);
        // The agents are updated on scanner threads, so the window polls their state on each tick
        // instead of being notified.
        _timer.Start();
        try
        {
            await MultiAgentScan.RunAsync(_cancel.Token);
            // Runs only when the scan completes; a cancelled scan goes to the catch, leaving the
            // grid empty.
            ShowResult();
        }
        catch (OperationCanceledException)
        {
            _summary.Text = "Scan stopped.";
            _orb.SetState(OrbState.Idle);
        }
        finally
        {
            _timer.Stop();
            // The timer has stopped, so this last call paints the final agent state.
            ShowProgress();
            _diagnostics.Text = Diagnostics();
            _scan.IsEnabled = true;
            _stop.IsEnabled = false;
        }
    }

    void ShowProgress()
    {
        var text = new StringBuilder();
        // Writes two lines per agent. A Percent of 7.6 formats as "  8%", and the error part
        // appears only when Error is non-empty.
        foreach (var a in MultiAgentScan.Agents)
            text.AppendLine($"{a.Title} · {a.Focus}\n    {a.Percent,3:0}%  {a.Stage}  · {a.Detections} detection(s)" +
                            (a.Error.Length > 0 ? "  · error: " + a.Error : ""));
        _agents.Text = text.ToString().TrimEnd();
        _overall.Value = MultiAgentScan.OverallPercent;
        // Re-checked on every tick: while the fifth agent runs, the orb shows Thinking.
        if (MultiAgentScan.Agents[4].State == AgentState.Running) _orb.SetState(OrbState.Thinking);
    }

    void ShowResult()
    {
        var result = MultiAgentScan.Result;
        if (result is null)
        {
            // With no result, the fifth agent's error text becomes the summary.
            _summary.Text = MultiAgentScan.Agents[4].Error;
            _orb.SetState(OrbState.Idle);
            return;
        }
        foreach (var f in result.Findings)
        {
            // Info and Low map to Info, Medium to Medium, and every other severity to High.
            var level = f.Severity switch
            {
                Severity.Info or Severity.Low => ThreatLevel.Info,
                Severity.Medium => ThreatLevel.Medium,
                _ => ThreatLevel.High,
            };
            // The first detection is the strongest; this indexing requires each finding to hold at
            // least one detection.
            var strongest = f.Detections[0];
            _rows.Add(new ResultRow
            {
                Level = level.ToString(),
                LevelColor = level switch { ThreatLevel.Info => Good, ThreatLevel.Medium => Warn, _ => Danger },
                Score = $"{f.Confidence * 100:0}%",
                Name = f.Title,
                Path = strongest.Evidence.GetValueOrDefault("path") ?? strongest.Evidence.GetValueOrDefault("module_path") ?? "",
                Reason = strongest.Description + " " + f.VerificationNote,
            });
        }
        _grid.ItemsSource = _rows;
        _summary.Text = result.Summary;
        // Only Suspicious and LikelyCheat count as a threat; any other verdict shows the orb as
        // Success.
        bool threat = result.Verdict is Verdict.Suspicious or Verdict.LikelyCheat;
        _orb.SetState(threat ? OrbState.Threat : OrbState.Success);
        _orb.Say(result.Summary, threat: threat);
    }

    static string Diagnostics()
    {
        var text = new StringBuilder();
        // Agents are numbered from 1, and a null summary is shown as "not run".
        for (int i = 0; i < MultiAgentScan.AgentSummaries.Length; i++)
            text.AppendLine($"HexEngine #{i + 1}: {MultiAgentScan.AgentSummaries[i] ?? "not run"}");
        foreach (var note in MultiAgentScan.NotesSnapshot()) text.AppendLine("note: " + note);
        foreach (var c in MultiAgentScan.CleanChecks) text.AppendLine($"clean: {c.Scanner} {c.Name} — {c.Detail}");
        // The escaped separators print minutes, seconds and tenths; 65.34 seconds prints as
        // "01:05.3".
        text.Append($"duration: {MultiAgentScan.Duration:mm\\:ss\\.f}");
        return text.ToString();
    }
}
