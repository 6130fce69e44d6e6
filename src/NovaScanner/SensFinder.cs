/*
 * Runs a four-stage mouse test (reaction clicks, long flicks, following a moving orb, holding
 * still) on one canvas, then turns the measurements into a recommended sensitivity for the entered
 * DPI. The _phase field moves Setup → Reaction → Flick → Track → Steady → Results, and the click,
 * mouse-move and frame handlers check it to decide what an event means. Reaction waits come from a
 * single-shot DispatcherTimer. Tracking and steadiness advance on each rendered frame through a
 * CompositionTarget.Rendering subscription that Hook adds and Unhook removes. ShowResults averages
 * the accumulated fields, picks a scaling factor and builds the report. Hiding the control unhooks
 * the frame loop and discards a run that is in progress.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.IO.Compression;
using System.Globalization;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;

namespace Bralaria
{
    // Sensitivity finder: reaction, flick, tracking and steadiness tests on a canvas,
    // then a CS2 sensitivity recommendation for the entered DPI.
    public class SensFinder : Grid
    {
        /// <summary>
        /// Dividing this by eDPI gives the cm-per-360° figure shown in setup and results; for
        /// example 800 DPI at sens 1.00 is eDPI 800, giving about 52.0 cm.
        /// </summary>
        private const double Cm360Constant = 41563.63636363637;

        // ── state ────────────────────────────────────────────────────────
        private enum Phase { Setup, Reaction, Flick, Track, Steady, Results }
        /// <summary>
        /// Input handlers, ShowReactionTarget and OnFrame check this to decide what a click, move
        /// or frame means; ResetToSetup returns it to Setup.
        /// </summary>
        private Phase _phase = Phase.Setup;

        // ── UI ───────────────────────────────────────────────────────────
        private readonly Canvas _arena = new() { Background = Brushes.Transparent, Cursor = Cursors.Cross, ClipToBounds = true };
        /// <summary>
        /// One ellipse is reused by every phase; PlaceTarget resizes, recolours and moves it each
        /// time.
        /// </summary>
        private readonly Ellipse _target = new() { Visibility = Visibility.Collapsed };
        private readonly TextBlock _hud = new() { Foreground = Ink, FontSize = 13, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas") };
        private readonly StackPanel _setup = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        private readonly ScrollViewer _resultsScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Collapsed };
        private readonly StackPanel _results = new() { Margin = new Thickness(26, 14, 26, 14) };
        /// <summary>
        /// BuildSetupUi assigns these, and the constructor calls it before anything reads them.
        /// </summary>
        private TextBox _dpiBox = null!, _sensBox = null!;
        private TextBlock _edpiLive = null!;

        /// <summary>
        /// Pop is called after each reaction or flick hit with the trial count, and Good at the end
        /// of tracking and of steadiness.
        /// </summary>
        private readonly RetroSfx _sfx = new();
        private readonly Random _rng = new();
        /// <summary>
        /// Used single-shot: its Tick handler stops it before showing the reaction dot, so each
        /// Start produces one dot.
        /// </summary>
        private readonly DispatcherTimer _delay = new();
        /// <summary>
        /// Measures the time between rendered frames for OnFrame; Hook restarts it so the first
        /// frame does not include idle time.
        /// </summary>
        private readonly Stopwatch _sw = new();
        /// <summary>
        /// Keeps OnFrame from being added to the static Rendering event twice, or removed when it
        /// was never added.
        /// </summary>
        private bool _hooked;

        // ── test parameters ─────────────────────────────────────────────
        private double _dpi = 800, _sens = 1.0;

        // ── reaction ────────────────────────────────────────────────────
        private const int ReactionTrials = 5;
        /// <summary>
        /// One entry per reaction trial in ms; each early background click adds 1000, and that
        /// entry counts toward ReactionTrials as well.
        /// </summary>
        private readonly List<double> _reactionMs = new();
        /// <summary>
        /// True while a dot or ring is showing and a hit should count; every phase sets and clears
        /// it.
        /// </summary>
        private bool _targetUp;
        private DateTime _targetShownAt;

        // ── flick ───────────────────────────────────────────────────────
        private const int FlickTrials = 10;
        /// <summary>
        /// _flickStart is the cursor position when the flick dot appears and _flickTargetPos is the
        /// dot's centre.
        /// </summary>
        private Point _flickStart, _flickTargetPos;
        /// <summary>
        /// _flickDist is the straight start-to-target distance, _flickPath the summed cursor
        /// travel, and _flickMaxProj the furthest progress along the start-to-target direction;
        /// progress beyond _flickDist is overshoot.
        /// </summary>
        private double _flickDist, _flickPath, _flickMaxProj;
        private DateTime _flickShownAt;
        /// <summary>
        /// Last cursor position in arena coordinates, updated only by mouse moves over the arena,
        /// so it stays put while the hand is still.
        /// </summary>
        private Point _lastMouse;
        // (timeToTargetMs, pathPixels, idealPixels, overshootPixels)
        private readonly List<(double t, double path, double ideal, double over)> _flicks = new();
        /// <summary>
        /// Background clicks while a flick dot is up.
        /// </summary>
        private int _misclicks;

        // ── tracking ────────────────────────────────────────────────────
        private const double TrackSeconds = 12;
        /// <summary>
        /// _trackTime is elapsed tracking seconds, _trackOnTime the part spent within the orb's 24
        /// px radius, and _trackDistSum the sum of per-frame cursor-to-orb distances.
        /// </summary>
        private double _trackTime, _trackOnTime, _trackDistSum;
        private int _trackSamples;
        /// <summary>
        /// Time argument of the orb's sine path, advanced by the same capped dt as _trackTime.
        /// </summary>
        private double _trackT;

        // ── steadiness ──────────────────────────────────────────────────
        private const double SteadySeconds = 5;
        /// <summary>
        /// Ring radius in pixels, also the distance the cursor must come within before the
        /// steadiness clock starts.
        /// </summary>
        private const double SteadyRingRadius = 16;
        private Point _steadyCenter;
        /// <summary>
        /// _steadySumSq adds the squared distance from the ring centre each frame; ShowResults
        /// turns it into a root-mean-square drift.
        /// </summary>
        private double _steadyTime, _steadySumSq;
        private int _steadySamples;

        private static SolidColorBrush B(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));

        private static readonly Brush Ink = B(0xEA, 0xEA, 0xF2), Dim = B(0x9A, 0xA0, 0xB5),
            Accent = B(0x8A, 0x6B, 0xFF), Good = B(0x53, 0xE0, 0x8D), Warn = B(0xFF, 0xC0, 0x61), Danger = B(0xFF, 0x5C, 0x7A);

        /// <summary>
        /// The arena, setup panel and results scroller share the grid's single cell, so later
        /// children draw over the arena and Visibility decides which panel shows.
        /// </summary>
        public SensFinder()
        {
            Background = Brushes.Transparent;
            Focusable = true;
            FocusVisualStyle = null;
            // Marking the click handled keeps it from bubbling to the arena handler, so a hit is
            // not also counted as a misclick or an early click.
            _target.MouseLeftButtonDown += (_, e) => { e.Handled = true; OnTargetHit(); };
            _arena.MouseLeftButtonDown += OnArenaClick;
            _arena.MouseMove += OnArenaMove;
            _arena.Children.Add(_target);
            // The HUD lives on the same canvas as the target, pinned near the top-left corner.
            Canvas.SetLeft(_hud, 14); Canvas.SetTop(_hud, 10);
            _arena.Children.Add(_hud);

            _resultsScroll.Content = _results;
            Children.Add(_arena);
            Children.Add(_setup);
            Children.Add(_resultsScroll);
            BuildSetupUi();

            _delay.Tick += (_, _) => { _delay.Stop(); ShowReactionTarget(); };
            IsVisibleChanged += (_, e) =>
            {
                // When the control is hidden the frame loop and any pending reaction delay stop; a
                // run in progress is thrown away, while a results screen is kept.
                if (!(bool)e.NewValue)
                {
                    Unhook();
                    _delay.Stop();
                    if (_phase != Phase.Setup && _phase != Phase.Results) ResetToSetup();
                }
            };
        }

        // ── setup screen ─────────────────────────────────────────────────

        private static TextBox MakeInput(string text) => new()
        {
            Text = text,
            Width = 90,
            FontSize = 15,
            Padding = new Thickness(8, 5, 8, 5),
            Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
            Foreground = Brushes.White,
            CaretBrush = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(68, 255, 255, 255)),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        /// <summary>
        /// Centred text block used for headings, the eDPI line and result notes.
        /// </summary>
        private static TextBlock Label(string s, Brush brush, double size, bool bold = false) =>
            new() { Text = s, Foreground = brush, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                    HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };

        /// <summary>
        /// Clears the setup panel and creates fresh input boxes, so any earlier text in them would
        /// be lost if this ran again.
        /// </summary>
        private void BuildSetupUi()
        {
            _setup.Children.Clear();
            _setup.Children.Add(Label("SENSITIVITY FINDER", Ink, 20, true));
            _setup.Children.Add(new TextBlock
            {
                Text = "reaction · flicks · tracking · steadiness",
                Foreground = Dim, FontSize = 11,
                Margin = new Thickness(0, 2, 0, 14),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            _dpiBox = MakeInput("800");
            _sensBox = MakeInput("1.00");
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            var left = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
            left.Children.Add(new TextBlock { Text = "Mouse DPI", Foreground = Dim, FontSize = 11, Margin = new Thickness(2, 0, 0, 4) });
            left.Children.Add(_dpiBox);
            var right = new StackPanel();
            right.Children.Add(new TextBlock { Text = "CS2 sensitivity", Foreground = Dim, FontSize = 11, Margin = new Thickness(2, 0, 0, 4) });
            right.Children.Add(_sensBox);
            row.Children.Add(left);
            row.Children.Add(right);
            _setup.Children.Add(row);

            _edpiLive = Label("", Dim, 11);
            _edpiLive.Margin = new Thickness(0, 10, 0, 0);
            _setup.Children.Add(_edpiLive);
            // Recomputes the eDPI line on every keystroke in either box.
            _dpiBox.TextChanged += (_, _) => UpdateEdpiLive();
            _sensBox.TextChanged += (_, _) => UpdateEdpiLive();
            UpdateEdpiLive();

            var start = new Button
            {
                Content = "START TEST",
                FontSize = 13, FontWeight = FontWeights.Bold,
                Padding = new Thickness(26, 8, 26, 8), Margin = new Thickness(0, 16, 0, 0),
                Background = Accent, Foreground = Brushes.White, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Center
            };
            start.Click += (_, e) => { e.Handled = true; StartTests(); };
            _setup.Children.Add(start);
        }

        /// <summary>
        /// For example DPI 1600 and sens 0.5 show "eDPI 800 · 52.0 cm per 360°"; text outside the
        /// accepted ranges turns the line red instead.
        /// </summary>
        private void UpdateEdpiLive()
        {
            if (TryReadInputs(out double dpi, out double sens))
            {
                double edpi = dpi * sens;
                double cm = Cm360Constant / edpi;
                _edpiLive.Text = $"eDPI {edpi:0}   ·   {cm:0.0} cm per 360°";
                _edpiLive.Foreground = Dim;
            }
            else
            {
                _edpiLive.Text = "enter numeric DPI and sensitivity";
                _edpiLive.Foreground = Danger;
            }
        }

        /// <summary>
        /// Commas become dots so "1,5" parses as 1.5 under the invariant culture; the result
        /// requires DPI 100–30000 and sens above 0.05 up to 20. The out values are written even
        /// when this returns false.
        /// </summary>
        private bool TryReadInputs(out double dpi, out double sens)
        {
            // Because commas are replaced, "1,600" reads as 1.6 and fails the DPI range check.
            bool d = double.TryParse(_dpiBox.Text.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out dpi);
            bool s = double.TryParse(_sensBox.Text.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out sens);
            return d && s && dpi >= 100 && dpi <= 30000 && sens > 0.05 && sens <= 20;
        }

        // ── test flow ────────────────────────────────────────────────────
        private void StartTests()
        {
            // On failure the red hint is refreshed and setup stays visible; _dpi and _sens still
            // receive whatever parsed, but nothing reads them until a successful start.
            if (!TryReadInputs(out _dpi, out _sens)) { UpdateEdpiLive(); return; }
            // All accumulators are zeroed so a repeated run does not mix in the previous run's
            // numbers.
            _reactionMs.Clear(); _flicks.Clear(); _misclicks = 0;
            _trackTime = _trackOnTime = _trackDistSum = 0; _trackSamples = 0; _trackT = 0;
            _steadyTime = _steadySumSq = 0; _steadySamples = 0;
            _setup.Visibility = Visibility.Collapsed;
            _resultsScroll.Visibility = Visibility.Collapsed;

            _phase = Phase.Reaction;
            _targetUp = false;
            Hud($"REACTION 1/{ReactionTrials} — click the dot the instant it appears");
            _delay.Interval = TimeSpan.FromMilliseconds(900);   // give focus a beat
            _delay.Start();
        }

        /// <summary>
        /// Returns to the setup panel, which still holds the last typed values because BuildSetupUi
        /// is not run again.
        /// </summary>
        private void ResetToSetup()
        {
            _phase = Phase.Setup;
            _delay.Stop();
            Unhook();
            _target.Visibility = Visibility.Collapsed;
            _setup.Visibility = Visibility.Visible;
            _resultsScroll.Visibility = Visibility.Collapsed;
            Hud("");
        }

        private void Hud(string s) => _hud.Text = s;

        /// <summary>
        /// x and y are the centre, converted to the top-left by subtracting r. The stroke is reset
        /// to white on every call, so the steadiness ring must restyle the stroke afterwards.
        /// </summary>
        private void PlaceTarget(double x, double y, double r, Brush fill)
        {
            _target.Width = _target.Height = r * 2;
            _target.Fill = fill;
            _target.Stroke = Brushes.White;
            _target.StrokeThickness = 1.2;
            Canvas.SetLeft(_target, x - r);
            Canvas.SetTop(_target, y - r);
            _target.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Math.Max keeps the ranges at least one pixel when the arena has no size yet, and the
        /// extra 30 px pushes every point down from the top edge where the HUD sits. Example: a
        /// 600×400 arena with margin 30 gives x in 30–570 and y in 60–370.
        /// </summary>
        private Point RandomPoint(double margin)
        {
            double w = Math.Max(margin * 2 + 1, _arena.ActualWidth);
            double h = Math.Max(margin * 2 + 1, _arena.ActualHeight);
            return new Point(margin + _rng.NextDouble() * (w - margin * 2), margin + 30 + _rng.NextDouble() * Math.Max(1, h - margin * 2 - 30));
        }

        // Reaction: after a random wait, show the target.
        private void ShowReactionTarget()
        {
            // The timer can still tick after the phase has changed or the control is hidden; then
            // no dot is shown.
            if (_phase != Phase.Reaction || !IsVisible) return;
            Point p = RandomPoint(30);
            PlaceTarget(p.X, p.Y, 15, Accent);
            _targetShownAt = DateTime.UtcNow;
            _targetUp = true;
        }

        /// <summary>
        /// Early-click penalties also count toward the trial total, so the HUD trial number can
        /// jump and the phase can end sooner than five hits.
        /// </summary>
        private void NextReaction()
        {
            _target.Visibility = Visibility.Collapsed;
            _targetUp = false;
            if (_reactionMs.Count >= ReactionTrials)
            {
                StartFlickPhase();
                return;
            }
            Hud($"REACTION {_reactionMs.Count + 1}/{ReactionTrials} — click the dot the instant it appears");
            // Random wait of 700–1799 ms, since Next(1100) yields 0–1099.
            _delay.Interval = TimeSpan.FromMilliseconds(700 + _rng.Next(1100));
            _delay.Start();
        }

        private void StartFlickPhase()
        {
            _phase = Phase.Flick;
            ShowFlickTarget();
        }

        // Flick: target appears far from the hand; measure the delivery.
        private void ShowFlickTarget()
        {
            Hud($"FLICK {_flicks.Count + 1}/{FlickTrials} — snap to the dot and click it");
            // The flick starts from the last known cursor position, normally where the previous
            // dot was clicked.
            _flickStart = _lastMouse;
            Point p;
            int tries = 0;
            do
            {
                p = RandomPoint(26);
                tries++;
            } while ((p - _flickStart).Length < Math.Min(240, _arena.ActualWidth * 0.35) && tries < 40);
            _flickTargetPos = p;
            _flickDist = (p - _flickStart).Length;
            _flickPath = 0;
            _flickMaxProj = 0;
            _flickShownAt = DateTime.UtcNow;
            PlaceTarget(p.X, p.Y, 11, Danger);
            _targetUp = true;
        }

        /// <summary>
        /// Overshoot is how far the cursor's furthest progress went past the target distance,
        /// floored at 0. Example: distance 300 and maximum projection 330 give 30 px, which
        /// ShowResults turns into 10%.
        /// </summary>
        private void OnFlickHit()
        {
            double t = (DateTime.UtcNow - _flickShownAt).TotalMilliseconds;
            double over = Math.Max(0, _flickMaxProj - _flickDist);
            _flicks.Add((t, _flickPath, _flickDist, over));
            _sfx.Pop(_flicks.Count);
            _target.Visibility = Visibility.Collapsed;
            _targetUp = false;
            if (_flicks.Count >= FlickTrials) StartTrackPhase();
            else ShowFlickTarget();
        }

        private void StartTrackPhase()
        {
            _phase = Phase.Track;
            Hud($"TRACKING — keep your cursor on the moving orb ({TrackSeconds:0}s)");
            // The orb starts at the centre; from the first frame OnFrame moves it along its path.
            PlaceTarget(_arena.ActualWidth / 2, _arena.ActualHeight / 2, 24, Good);
            _targetUp = true;
            Hook();
        }

        // Steadiness: keep the cursor as still as possible at rest.
        private void StartSteadyPhase()
        {
            // Hook is not called again: OnFrame is still subscribed from tracking and simply takes
            // the steadiness branch on the next frame.
            _phase = Phase.Steady;
            _steadyCenter = new Point(_arena.ActualWidth / 2, _arena.ActualHeight / 2);
            Hud($"STEADINESS — rest your hand, hold the cursor inside the ring ({SteadySeconds:0}s)");
            PlaceTarget(_steadyCenter.X, _steadyCenter.Y, SteadyRingRadius,
                Brushes.Transparent);
            // The stroke is set after PlaceTarget because PlaceTarget resets it to white. A click
            // on the ring does nothing, since OnTargetHit has no Steady case.
            _target.Stroke = Warn;
            _target.StrokeThickness = 2.5;
            _targetUp = true;
        }

        private void Hook()
        {
            if (_hooked) return;
            _sw.Restart();
            CompositionTarget.Rendering += OnFrame;
            _hooked = true;
        }

        private void Unhook()
        {
            if (!_hooked) return;
            CompositionTarget.Rendering -= OnFrame;
            _hooked = false;
        }

        /// <summary>
        /// dt is capped at 0.05 s, so a stalled frame (say 300 ms) adds only 50 ms, and the phase
        /// then runs longer in real time.
        /// </summary>
        private void OnFrame(object? sender, EventArgs e)
        {
            double dt = _sw.Elapsed.TotalSeconds;
            _sw.Restart();
            if (dt > 0.05) dt = 0.05;

            if (_phase == Phase.Track)
            {
                _trackT += dt;
                _trackTime += dt;
                double aw = _arena.ActualWidth, ah = _arena.ActualHeight;
                // The radii scale with the arena but never drop below 60 and 40 px. The two
                // angular speeds (1.15 and 1.73 rad/s) differ, so the orb traces a looping figure
                // rather than a plain ellipse, centred 15 px below the arena middle.
                double rx = Math.Max(60, aw * 0.36), ry = Math.Max(40, (ah - 40) * 0.34);
                double x = aw / 2 + rx * Math.Sin(_trackT * 1.15);
                double y = (ah + 30) / 2 + ry * Math.Sin(_trackT * 1.73 + 1.1);
                PlaceTarget(x, y, 24, Good);
                double d = (new Point(x, y) - _lastMouse).Length;
                _trackDistSum += d;
                _trackSamples++;
                // On target means the cursor is within the orb's 24 px radius.
                if (d <= 24) _trackOnTime += dt;
                Hud($"TRACKING — {Math.Max(0, TrackSeconds - _trackTime):0.0}s   on-target {(int)(100 * _trackOnTime / Math.Max(0.01, _trackTime))}%");
                if (_trackTime >= TrackSeconds)
                {
                    _sfx.Good();
                    StartSteadyPhase();
                }
            }
            else if (_phase == Phase.Steady)
            {
                // The cursor arrives from where the tracking orb ended: the clock starts once it is in the ring.
                double d = (_steadyCenter - _lastMouse).Length;
                // _steadyTime == 0 serves as the "not started" flag; once the clock runs, leaving
                // the ring does not pause it and only raises the drift figure.
                if (_steadyTime == 0 && d > SteadyRingRadius) return;
                _steadyTime += dt;
                _steadySumSq += d * d;
                _steadySamples++;
                Hud($"STEADINESS — {Math.Max(0, SteadySeconds - _steadyTime):0.0}s   hold still…");
                if (_steadyTime >= SteadySeconds)
                {
                    // Unhooking here ends the frame loop, so ShowResults runs once per test.
                    Unhook();
                    _target.Visibility = Visibility.Collapsed;
                    _sfx.Good();
                    ShowResults();
                }
            }
        }

        /// <summary>
        /// Moves over the target ellipse bubble up to this canvas handler too, so the cursor path
        /// stays continuous over the dot.
        /// </summary>
        private void OnArenaMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Point p = e.GetPosition(_arena);
            if (_phase == Phase.Flick && _targetUp)
            {
                _flickPath += (p - _lastMouse).Length;
                var dir = _flickTargetPos - _flickStart;
                // Skipping vectors of length 1 or less avoids normalizing a zero vector when the
                // start and target coincide.
                if (dir.Length > 1)
                {
                    dir.Normalize();
                    // Vector.Multiply of two vectors is their dot product, which gives progress
                    // along the unit direction. Example: target 300 px to the right and cursor at
                    // (320, 10) from the start gives 320.
                    double proj = System.Windows.Vector.Multiply(p - _flickStart, dir);
                    _flickMaxProj = Math.Max(_flickMaxProj, proj);
                }
            }
            _lastMouse = p;
        }

        /// <summary>
        /// Focus works because the constructor made the control focusable.
        /// </summary>
        private void OnArenaClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            Focus();
            // clicking the empty background during flick = miss
            if (_phase == Phase.Flick && _targetUp) _misclicks++;
            // clicking nothing during reaction = "too early"
            if (_phase == Phase.Reaction && !_targetUp) _reactionMs.Add(1000);
        }

        /// <summary>
        /// The _targetUp guard drops clicks while no dot is showing; Track and Steady have no case,
        /// so clicks in them are ignored.
        /// </summary>
        private void OnTargetHit()
        {
            if (!_targetUp) return;
            switch (_phase)
            {
                case Phase.Reaction:
                    _reactionMs.Add((DateTime.UtcNow - _targetShownAt).TotalMilliseconds);
                    _sfx.Pop(_reactionMs.Count);
                    NextReaction();
                    break;
                case Phase.Flick:
                    OnFlickHit();
                    break;
            }
        }

        // ── results ──────────────────────────────────────────────────────
        internal static Brush Grade(double v, double good, double ok, bool lowerBetter = true)
        {
            bool isGood = lowerBetter ? v <= good : v >= good;
            bool isOk = lowerBetter ? v <= ok : v >= ok;
            return isGood ? Good : (isOk ? Warn : Danger);
        }

        private void ShowResults()
        {
            _phase = Phase.Results;
            Hud("");

            // Empty lists yield 0 instead of calling Average, which throws on an empty sequence.
            double reaction = _reactionMs.Count > 0 ? _reactionMs.Average() : 0;
            double flickT = _flicks.Count > 0 ? _flicks.Average(f => f.t) : 0;
            // Efficiency is ideal distance over travelled path; Math.Max(1, …) avoids dividing by
            // zero. Example: 300 ideal over 360 travelled is 0.83.
            double flickEff = _flicks.Count > 0 ? _flicks.Average(f => f.ideal / Math.Max(1, f.path)) : 0;
            double overshoot = _flicks.Count > 0 ? _flicks.Average(f => f.over / Math.Max(1, f.ideal)) : 0;
            double tracking = _trackTime > 0 ? 100 * _trackOnTime / _trackTime : 0;
            // Root-mean-square distance from the ring centre in pixels.
            double steadiness = _steadySamples > 0 ? Math.Sqrt(_steadySumSq / _steadySamples) : 0;

            double edpi = _dpi * _sens;

            // ── diagnosis ──
            double factor = 1.0;
            string diag;
            // Overshoot above 12% lowers the factor by 1 − (o − 0.08) × 1.2, clamped to 0.72–0.95:
            // o = 0.20 gives 0.856 and o = 0.40 clamps to 0.72.
            if (overshoot > 0.12)
            {
                factor = Math.Clamp(1.0 - (overshoot - 0.08) * 1.2, 0.72, 0.95);
                diag = "You overshoot your flicks — your sensitivity looks TOO HIGH.";
            }
            else if (flickT > 650 && overshoot < 0.04 && flickEff > 0.88)
            {
                // Slow but straight flicks with little overshoot raise eDPI by 15%.
                factor = 1.15;
                diag = "Accurate but slow, no overshoot — you can afford a HIGHER sensitivity.";
            }
            else
            {
                diag = "Your flicks look balanced — current sensitivity suits your hand.";
            }
            // Weak tracking adds a further 8% cut to whichever branch ran; for example 0.856
            // becomes about 0.788.
            if (tracking < 45) factor *= 0.92;

            // Example: 400 DPI at sens 2.0 is eDPI 800; factor 0.92 gives 736, rounded to 740 and
            // sens 1.85. At 1600 DPI the same 740 becomes sens 0.46 (eDPI 736) while the report
            // still shows 740.
            double targetEdpi = Math.Clamp(edpi * factor, 300, 3500);
            double recEdpi = Math.Round(targetEdpi / 10.0) * 10.0;   // nearest 10 eDPI
            double recSensActual = Math.Round(recEdpi / _dpi, 2);

            // Three DPI bands: below 800, above 1600, and everything from 800 to 1600.
            string dpiNote = _dpi < 800
                ? $"Consider 800 DPI (finer increments); with sens {recEdpi / 800.0:0.00} that keeps the same eDPI."
                : (_dpi > 1600
                    ? "High DPI is fine — just keep Windows pointer speed at 6/11 and raw input on."
                    : "Your DPI is in the sweet spot (800–1600).");

            _results.Children.Clear();
            _results.Children.Add(Label("YOUR RESULTS", Ink, 17, true));
            _results.Children.Add(new TextBlock { Height = 8 });
            // Adds one three-column row (name, coloured value, wrapped note) with fixed widths of
            // 150 and 92 px.
            void Metric(string name, string val, Brush color, string note)
            {
                var r = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
                r.ColumnDefinitions.Add(new ColumnDefinition());
                var n = new TextBlock { Text = name, Foreground = Dim, FontSize = 12 };
                var valueText = new TextBlock { Text = val, Foreground = color, FontSize = 12, FontWeight = FontWeights.Bold };
                var nt = new TextBlock { Text = note, Foreground = Dim, FontSize = 11, TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(valueText, 1); Grid.SetColumn(nt, 2);
                r.Children.Add(n); r.Children.Add(valueText); r.Children.Add(nt);
                _results.Children.Add(r);
            }
            Metric("Reaction", $"{reaction:0} ms", Grade(reaction, 320, 450), "snap decisions (with pointer travel)");
            Metric("Flick speed", $"{flickT:0} ms", Grade(flickT, 550, 800), "time to acquire a far target");
            // Accuracy is hits over hits plus misclicks, or 100% with no clicks; 10 hits and 2
            // misclicks give 83%, graded Warn.
            Metric("Flick accuracy", $"{(_flicks.Count + _misclicks > 0 ? (double)_flicks.Count / (_flicks.Count + _misclicks) * 100 : 100):0}%",
                Grade(_flicks.Count + _misclicks > 0 ? (double)_flicks.Count / (_flicks.Count + _misclicks) : 1, 0.9, 0.7, false), $"{_misclicks} misclick(s)");
            Metric("Path efficiency", $"{flickEff * 100:0}%", Grade(flickEff, 0.85, 0.7, false), "how straight your flicks travel");
            Metric("Overshoot", $"{overshoot * 100:0.0}%", Grade(overshoot, 0.06, 0.12), "travel past the target, pulled back");
            Metric("Tracking", $"{tracking:0}%", Grade(tracking, 60, 40, false), "time on the moving orb");
            Metric("Hand steadiness", $"{steadiness:0.0} px", Grade(steadiness, 4.0, 9.0), "cursor drift while holding still");

            _results.Children.Add(new TextBlock { Height = 10 });
            var diagText = Label(diag, Ink, 12, true);
            diagText.TextWrapping = TextWrapping.Wrap;
            _results.Children.Add(diagText);
            _results.Children.Add(new TextBlock { Height = 6 });

            var recLine = new TextBlock { FontSize = 13, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center };
            recLine.Inlines.Add(new Run("Recommended:  ") { Foreground = Dim });
            recLine.Inlines.Add(new Run($"sens {recSensActual:0.00} @ {_dpi:0} DPI")
                { Foreground = Accent, FontWeight = FontWeights.Bold });
            recLine.Inlines.Add(new Run($"   (eDPI {recEdpi:0} · {Cm360Constant / recEdpi:0.0} cm/360)")
                { Foreground = Dim });
            _results.Children.Add(recLine);
            // The same recommended eDPI is expressed at other common DPIs, each rounded to two
            // decimals.
            _results.Children.Add(Label($"same feel:  {recEdpi / 400:0.00} @ 400 DPI   ·   {recEdpi / 800:0.00} @ 800 DPI   ·   {recEdpi / 1600:0.00} @ 1600 DPI",
                Dim, 11));
            var dpiLine = Label(dpiNote, Dim, 11); dpiLine.TextWrapping = TextWrapping.Wrap;
            dpiLine.Margin = new Thickness(0, 4, 0, 0);
            _results.Children.Add(dpiLine);
            _results.Children.Add(Label("Most CS2 pros sit around eDPI 600–1100. Desktop test — guidance, not gospel.", Dim, 10));

            var restart = new Button
            {
                Content = "TEST AGAIN",
                FontSize = 12, FontWeight = FontWeights.Bold,
                Padding = new Thickness(20, 6, 20, 6), Margin = new Thickness(0, 10, 0, 0),
                Background = Accent, Foreground = Brushes.White, BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Center
            };
            // Returns to the setup panel with the last DPI and sensitivity still filled in.
            restart.Click += (_, e) => { e.Handled = true; ResetToSetup(); };
            _results.Children.Add(restart);

            // Shown last, after every row is built; the setup panel stays collapsed until TEST
            // AGAIN is clicked.
            _resultsScroll.Visibility = Visibility.Visible;
        }
    }
}
