using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Bralaria;

/// <summary>
/// A tiny self-contained endless-runner: the character runs along the ground line,
/// jumping over obstacles that speed up over time. Vector shapes, WPF rendering loop, no assets.
/// </summary>
public class DinoGame : Canvas
{
    static readonly Brush Ink = B(234, 234, 242), Accent = B(138, 107, 255);

    const double DinoX = 56, DinoW = 44, DinoH = 47, DuckH = 30;
    const double Gravity = 2600, JumpVel = -900, StartSpeed = 380, MaxSpeed = 900;

    readonly Canvas _sprite = new();
    readonly ScaleTransform _spriteScale = new();
    readonly TranslateTransform _spriteTrans = new();
    double _offX, _offY, _designW = DinoW, _designH = DinoH, _curH = DinoH;
    string _charName = "hexja";

    readonly Line _ground;
    readonly List<Rectangle> _obstacles = new();
    readonly TextBlock _scoreText, _msgText;
    readonly System.Diagnostics.Stopwatch _sw = new();
    bool _hooked;
    readonly Random _rng = new();

    double _dinoY, _vy, _speed, _spawnIn;
    double _scoreAcc;
    bool _running, _grounded, _ducking;
    int _score, _high;

    readonly RetroSfx _sfx = new();
    bool _muted;

    // built-in characters: rectangles in design units, scaled to fit the body slot
    static readonly Dictionary<string, (double x, double y, double w, double h, Brush fill)[]> Characters = new()
    {
        // girl
        ["hexja"] = new (double, double, double, double, Brush)[] {
            (28, 20, 28, 22, B(42, 36, 64)),                             // hair left
            (26, 26, 34, 7, Accent),                                     // headband
            (56, 27, 13, 5, Accent),                                     // headband tail
            (33, 33, 18, 5, Ink),                                        // face gap
            (26, 42, 32, 20, B(42, 36, 64)),                             // body
            (26, 54, 32, 4, Accent),                                     // sash
            (16, 44, 9, 14, B(42, 36, 64)),                              // arm L
            (57, 44, 9, 14, B(42, 36, 64)),                              // arm R
            (30, 62, 8, 10, B(42, 36, 64)),                              // leg L
            (44, 62, 8, 10, B(42, 36, 64))                               // leg R
        },
        // dino: green raptor
        ["dino"] = new (double, double, double, double, Brush)[] {
            (0, 40, 16, 10, B(99, 210, 126)),                            // tail tip
            (12, 30, 32, 22, B(99, 210, 126)),                           // tail
            (40, 16, 22, 20, B(99, 210, 126)),                           // head
            (58, 24, 10, 8, B(99, 210, 126)),                            // snout
            (50, 22, 6, 6, B(23, 18, 31)),                               // eye
            (40, 38, 6, 5, B(99, 210, 126)),                             // neck/jaw
            (18, 52, 7, 16, B(99, 210, 126)),                            // leg L
            (30, 52, 7, 16, B(99, 210, 126))                             // leg R
        },
        // robot: dark visor eyes on a blue head
        ["robot"] = new (double, double, double, double, Brush)[] {
            (40, 8, 4, 8, B(154, 160, 181)),                             // antenna stick
            (37, 2, 10, 7, B(255, 209, 102)),                            // antenna tip
            (26, 16, 30, 20, B(132, 182, 255)),                          // head
            (32, 23, 7, 7, B(23, 18, 31)),                               // eye L (visor)
            (45, 23, 7, 7, B(23, 18, 31)),                               // eye R
            (22, 38, 38, 22, B(132, 182, 255)),                          // torso
            (36, 44, 8, 8, B(255, 209, 102)),                            // chest button
            (14, 40, 8, 16, B(111, 156, 224)),                           // arm L
            (58, 40, 8, 16, B(111, 156, 224)),                           // arm R
            (28, 60, 8, 12, B(111, 156, 224)),                           // leg L
            (44, 60, 8, 12, B(111, 156, 224))                            // leg R
        },
        // cat
        ["cat"] = new (double, double, double, double, Brush)[] {
            (26, 10, 8, 14, B(255, 169, 77)),                            // ear L
            (54, 10, 8, 14, B(255, 169, 77)),                            // ear R
            (24, 22, 40, 28, B(255, 169, 77)),                           // head
            (34, 32, 6, 6, B(23, 18, 31)),                               // eye L
            (48, 32, 6, 6, B(23, 18, 31)),                               // eye R
            (42, 40, 6, 4, B(255, 107, 157)),                            // nose
            (28, 48, 32, 18, B(255, 169, 77)),                           // body
            (58, 44, 14, 8, B(255, 169, 77)),                            // tail (trailing behind)
            (32, 64, 7, 8, B(224, 145, 59)),                             // leg L
            (46, 64, 7, 8, B(224, 145, 59))                              // leg R
        },
        // astronaut
        ["astro"] = new (double, double, double, double, Brush)[] {
            (24, 14, 34, 30, B(236, 236, 242)),                          // helmet
            (29, 22, 24, 14, B(26, 34, 53)),                             // visor
            (33, 25, 6, 4, Accent),                                      // visor glint
            (28, 44, 26, 20, B(236, 236, 242)),                          // torso
            (38, 48, 8, 7, Accent),                                      // chest panel
            (16, 46, 9, 15, B(214, 214, 224)),                           // arm L
            (53, 46, 9, 15, B(214, 214, 224)),                           // arm R
            (32, 64, 8, 8, B(214, 214, 224)),                            // boot L
            (44, 64, 8, 8, B(214, 214, 224))                             // boot R
        }
    };

    static SolidColorBrush B(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));

    public DinoGame()
    {
        ClipToBounds = true;
        Focusable = true;
        Background = Brushes.Transparent;   // panel backdrop shows through
        FocusVisualStyle = null;            // no focus-rectangle hairline around the game strip

        var st = new TransformGroup();
        st.Children.Add(_spriteScale);
        st.Children.Add(_spriteTrans);
        _sprite.RenderTransform = st;
        _ground = new Line { Stroke = Ink, StrokeThickness = 2, Opacity = 0.6 };

        _scoreText = new TextBlock { Foreground = Ink, FontSize = 14, FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Consolas") };
        _msgText = new TextBlock { Foreground = Ink, FontSize = 18, FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center };

        Children.Add(_ground);
        Children.Add(_sprite);
        Children.Add(_scoreText);
        Children.Add(_msgText);

        Loaded += (_, _) => { Layout(); Focus(); ShowIdle(); };
        SizeChanged += (_, _) => Layout();
        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;
        MouseLeftButtonDown += (_, e) => { e.Handled = true; Focus(); Press(); };
        IsVisibleChanged += (_, e) =>
        {
            // Showing the game resumes the loop only mid-run. Hiding always detaches it, which
            // freezes a run in place.
            if ((bool)e.NewValue) { Focus(); if (_running) Hook(); }
            else Unhook();
        };
        SetCharacter("hexja");
    }

    /// <summary>Current character wire name (hexja | dino | robot | cat | astro).</summary>
    public string CharacterName => _charName;

    /// <summary>Swap the character sprite. Keeps the body slot (44×47 at x 56); never resizes the
    /// game strip — only the drawn sprite + pixel bounds change, so layout/ground stay put.</summary>
    public void SetCharacter(string name)
    {
        // Unknown names fall back to hexja, so CharacterName always holds a key of Characters.
        if (!Characters.TryGetValue(name, out var parts))
        {
            name = "hexja";
            parts = Characters["hexja"];
        }
        _charName = name;

        _sprite.Children.Clear();
        // Starting the max values at 0 relies on every design coordinate being non-negative.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = 0, maxY = 0;
        foreach (var (x, y, w, h, fill) in parts)
        {
            var r = new Rectangle { Width = w, Height = h, Fill = fill };
            Canvas.SetLeft(r, x);
            Canvas.SetTop(r, y);
            _sprite.Children.Add(r);
            minX = Math.Min(minX, x); minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x + w); maxY = Math.Max(maxY, y + h);
        }
        _offX = minX; _offY = minY;
        // The floor of 1 keeps the scale divisor in PositionSprite non-zero.
        _designW = Math.Max(1, maxX - minX);
        _designH = Math.Max(1, maxY - minY);
        // This reuses the current height, so swapping while ducking keeps the ducked size.
        PositionSprite(_curH);
    }

    // map the design-unit rect (pixel min corner, _designW×_designH) to the current screen slot
    // at DinoX / _dinoY.
    void PositionSprite(double h)
    {
        // The robot's parts span x 14..66 and y 2..72, so it is 52×70 design units. That gives sx
        // = 44/52 ≈ 0.846 and standing sy = 47/70 ≈ 0.671.
        double sx = DinoW / _designW, sy = h / _designH;
        _spriteScale.ScaleX = sx;
        _spriteScale.ScaleY = sy;
        _spriteTrans.X = DinoX - _offX * sx;
        _spriteTrans.Y = _dinoY - _offY * sy;
    }

    /// <summary>
    /// The floor of 60 keeps the 47-px runner's top at or below y 13 in a very short strip.
    /// </summary>
    double GroundY => Math.Max(60, ActualHeight - 34);

    void Layout()
    {
        _ground.X1 = 0; _ground.X2 = ActualWidth;
        _ground.Y1 = _ground.Y2 = GroundY;
        Canvas.SetTop(_scoreText, 12);
        Canvas.SetLeft(_scoreText, Math.Max(8, ActualWidth - 230));
        _msgText.Width = ActualWidth;
        Canvas.SetLeft(_msgText, 0);
        Canvas.SetTop(_msgText, ActualHeight / 2 - 40);
        // While running, the physics owns _dinoY, so a resize only re-homes the idle runner.
        if (!_running) RestDinoOnGround();
    }

    void RestDinoOnGround()
    {
        _curH = DinoH;
        _dinoY = GroundY - DinoH;
        PositionSprite(_curH);
    }

    void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space || e.Key == Key.Up || e.Key == Key.W) { Press(); e.Handled = true; }
        else if (e.Key == Key.Down || e.Key == Key.S) { _ducking = true; e.Handled = true; }
        else if (e.Key == Key.M) { _muted = !_muted; UpdateScoreText(); e.Handled = true; }
        else if (e.Key == Key.OemPlus || e.Key == Key.Add) { ChangeVolume(0.10); e.Handled = true; }
        else if (e.Key == Key.OemMinus || e.Key == Key.Subtract) { ChangeVolume(-0.10); e.Handled = true; }
    }

    void OnKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down || e.Key == Key.S) _ducking = false;
    }

    void Press()
    {
        if (!_running) { Start(); return; }
        if (_grounded) { _vy = JumpVel; _grounded = false; Play(_sfx.Jump); }
    }

    // sounds play unless muted
    void Play(Action sound) { if (!_muted) sound(); }

    void ChangeVolume(double delta)
    {
        // Raising the volume unmutes. Lowering it leaves the mute state as is.
        if (delta > 0) _muted = false;
        _sfx.SetVolume(_sfx.Volume + delta);
        if (!_muted) _sfx.Point();                    // audible feedback at the new level
        UpdateScoreText();                            // readout shows the new value
    }

    void ShowIdle()
    {
        _msgText.Text = "PRESS SPACE / CLICK TO RUN\n↓ duck  ·  M mute  ·  +/− volume";
        _msgText.Visibility = Visibility.Visible;
        RestDinoOnGround();
        UpdateScoreText();                            // volume readout alongside HI
    }

    // ---------------- public API ----------------

    public void Start()
    {
        foreach (var r in _obstacles) Children.Remove(r);
        _obstacles.Clear();
        // The first obstacle comes 0.6 s after the start.
        _score = 0; _scoreAcc = 0; _speed = StartSpeed; _spawnIn = 0.6;
        _vy = 0; _grounded = true; _ducking = false; RestDinoOnGround();
        _msgText.Visibility = Visibility.Collapsed;
        _running = true;
        Hook();
    }

    void Hook()
    {
        // Without this guard a second subscription would run OnRender twice per frame and double
        // every physics step.
        if (_hooked) return;
        // Restarting here makes the first frame after a resume measure from now, not from when the
        // game was hidden.
        _sw.Restart();
        CompositionTarget.Rendering += OnRender;
        _hooked = true;
    }

    void Unhook()
    {
        if (!_hooked) return;
        CompositionTarget.Rendering -= OnRender;
        _hooked = false;
    }

    void GameOver()
    {
        _running = false;
        Unhook();
        Play(_sfx.Over);
        if (_score > _high) _high = _score;
        _msgText.Text = $"GAME OVER · {_score}\nSpace / Click to retry";
        _msgText.Visibility = Visibility.Visible;
        UpdateScoreText();
    }

    void OnRender(object? sender, EventArgs e)
    {
        double dt = _sw.Elapsed.TotalSeconds;
        // The stopwatch restarts before the running check, so idle frames don't build up one huge
        // dt.
        _sw.Restart();
        // This caps one step at 50 ms, so after a stall an obstacle moves at most 45 px at
        // MaxSpeed 900 instead of skipping past the runner.
        if (dt > 0.05) dt = 0.05;          // pause resilience
        if (!_running || ActualWidth <= 0) return;

        // physics
        _vy += Gravity * dt;
        _dinoY += _vy * dt;
        // Ducking only shrinks the body on the ground. Holding down mid-jump keeps the full
        // height.
        double h = (_ducking && _grounded) ? DuckH : DinoH;
        double groundTop = GroundY - h;
        if (_dinoY >= groundTop) { _dinoY = groundTop; _vy = 0; _grounded = true; }
        _curH = h;
        PositionSprite(h);

        // speed up
        _speed = Math.Min(MaxSpeed, _speed + 12 * dt);

        // spawn
        _spawnIn -= dt;
        if (_spawnIn <= 0)
        {
            SpawnObstacle();
            double gap = 0.9 + _rng.NextDouble() * 0.8;
            // At the start the gap is 0.9–1.7 s. At MaxSpeed it is scaled by 380/900 ≈ 0.42 to
            // about 0.38–0.72 s, so the pixel spacing stays 342–646 px.
            _spawnIn = gap * (StartSpeed / _speed); // closer spacing as it gets faster
        }

        // The hitbox uses _curH, so ducking lowers the runner's top edge by 17 px.
        var dinoRect = new Rect(DinoX, _dinoY, DinoW, _curH);
        // Walking backwards lets RemoveAt drop an item without skipping the next one.
        for (int i = _obstacles.Count - 1; i >= 0; i--)
        {
            var o = _obstacles[i];
            double x = Canvas.GetLeft(o) - _speed * dt;
            Canvas.SetLeft(o, x);
            // An obstacle is removed once its right edge passes x 0.
            if (x + o.Width < 0) { Children.Remove(o); _obstacles.RemoveAt(i); continue; }
            // Shrinking each obstacle by 5 px per side forgives grazes on the rounded corners. A
            // 16-px obstacle collides over just 6 px.
            var or = Deflate(new Rect(x, Canvas.GetTop(o), o.Width, o.Height), 5);
            if (dinoRect.IntersectsWith(or))
            {
                // Returning here leaves the score at its previous-frame value.
                GameOver();
                return;
            }
        }

        // Points come at speed/6 per second: about 63/s at the start and 150/s at MaxSpeed.
        _scoreAcc += dt * (_speed / 6);
        int oldPts = _score;
        _score = (int)_scoreAcc;
        // Integer division catches crossing a multiple of 100 even when one frame adds several
        // points.
        if (_score / 100 > oldPts / 100) Play(_sfx.Point);   // tick every 100 pts
        UpdateScoreText();
    }

    static Rect Deflate(Rect r, double by) =>
        new(r.X + by, r.Y + by, Math.Max(0, r.Width - 2 * by), Math.Max(0, r.Height - 2 * by));

    void SpawnObstacle()
    {
        // occasional flying variant above the runner's head
        bool flying = _score > 250 && _rng.NextDouble() < 0.25;
        double w, hgt, y;
        if (flying)
        {
            // A standing runner's top is at GroundY − 47, and this block's bottom is at GroundY −
            // 51. After the 5-px deflate, the gap is 9 px, so only a jump collides.
            w = 34; hgt = 22; y = GroundY - DinoH - 26;
        }
        else
        {
            // Widths are 16, 25 or 34 and heights are 30, 42 or 54.
            w = 16 + _rng.Next(0, 3) * 9;           // random width and height
            hgt = 30 + _rng.Next(0, 3) * 12;
            y = GroundY - hgt;
        }
        var rect = new Rectangle
        {
            Width = w, Height = hgt,
            Fill = flying ? Accent : Ink,
            RadiusX = 3, RadiusY = 3
        };
        // Obstacles start 10 px past the right edge, so they slide in from off-screen.
        Canvas.SetLeft(rect, ActualWidth + 10);
        Canvas.SetTop(rect, y);
        Children.Add(rect);
        _obstacles.Add(rect);
    }

    void UpdateScoreText() => _scoreText.Text =
        $"{(_muted ? "🔇" : $"🔊{Math.Round(_sfx.Volume * 100),3:0}%")}  HI {_high:D5}   {_score:D5}";
}

/// <summary>
/// Generates every effect as a short 16-bit mono WAV in memory and plays it through
/// SoundPlayer (WAV is the one PCM format .NET plays with zero sound-library deps).
/// Rebuilt when the volume changes. Errors are swallowed — audio is never fatal.
/// </summary>
internal sealed class RetroSfx
{
    const int Rate = 44100;
    SoundPlayer? _jump, _point, _over, _good;
    double _vol = 0.7;

    public RetroSfx() => Rebuild();

    public double Volume => _vol;

    public void SetVolume(double v)
    {
        v = Math.Clamp(v, 0, 1);
        // A same-value set is skipped, so pressing + at full volume does not re-synthesize all
        // four sounds.
        if (Math.Abs(v - _vol) < 1e-6) return;
        _vol = v;
        Rebuild();
    }

    void Rebuild()
    {
        // The old players are captured first and disposed only after the fields point at the new
        // ones.
        var old = new[] { _jump, _point, _over, _good };
        _jump = Make(Tone(110, t => Lerp(620, 1020, t), 0.32 * _vol));           // quick rising blip
        _point = Make(Concat(Tone(70, _ => 1180, 0.3 * _vol),                   // two-note up-tick
                             Silence(45),
                             Tone(95, _ => 1480, 0.3 * _vol)));
        _over = Make(Tone(320, t => Lerp(440, 130, t), 0.34 * _vol));           // falling crash
        _good = Make(Concat(Tone(90, _ => 880, 0.3 * _vol),                     // rising two-note chime
                            Tone(160, _ => 1320, 0.3 * _vol)));
        foreach (var p in old) p?.Dispose();
    }

    public void Jump() => SafePlay(_jump);
    public void Point() => SafePlay(_point);
    public void Over() => SafePlay(_over);
    public void Good() => SafePlay(_good);

    // Built per call: the pitch climbs with each hit of a series.
    public void Pop(int n) => SafePlay(Make(Tone(60, _ => 520 + 60 * n, 0.3 * _vol)));

    static void SafePlay(SoundPlayer? p) { try { p?.Play(); } catch { } }

    static double Lerp(double a, double b, double t) => a + (b - a) * t;

    /// <summary>A sine tone that slides through <paramref name="freqAt"/>, with an amplitude
    /// envelope (short attack + release) so it doesn't click at the edges.</summary>
    static float[] Tone(int ms, Func<double, double> freqAt, double vol)
    {
        // A 110 ms tone is 44100 × 110 / 1000 = 4851 samples. Always at least 1.
        int n = Math.Max(1, Rate * ms / 1000);
        var buf = new float[n];
        double phase = 0;
        // The attack is 220.5 samples and the release is 882.
        double attack = Rate * 0.005, release = Rate * 0.02; // seconds → samples
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / n;
            // Accumulating the phase keeps the wave continuous while the frequency slides.
            phase += 2 * Math.PI * freqAt(t) / Rate;
            // At the last sample this is 1/882, so the envelope never quite reaches zero.
            double env = Math.Min(1, Math.Min(i / attack, (n - i) / release));
            buf[i] = (float)(Math.Sin(phase) * vol * env);
        }
        return buf;
    }

    static float[] Silence(int ms) => new float[Math.Max(0, Rate * ms / 1000)];

    static float[] Concat(params float[][] parts)
    {
        int n = 0;
        foreach (var p in parts) n += p.Length;
        var buf = new float[n];
        int o = 0;
        foreach (var p in parts) { Array.Copy(p, 0, buf, o, p.Length); o += p.Length; }
        return buf;
    }

    static SoundPlayer Make(float[] mono)
    {
        var player = new SoundPlayer(BuildWav(mono));
        // A failed Load is ignored, and SafePlay also swallows playback errors.
        try { player.Load(); } catch { }
        return player;
    }

    static MemoryStream BuildWav(float[] mono)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        int dataBytes = mono.Length * 2;
        w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after this field: 4 for "WAVE", 24 for the fmt chunk, 8
        // for the data header, then the data. 4851 samples give 9702 + 36 = 9738.
        w.Write(36 + dataBytes);
        w.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        w.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        w.Write(16);              // PCM fmt chunk size
        w.Write((short)1);        // PCM
        w.Write((short)1);        // mono
        w.Write(Rate);
        w.Write(Rate * 2);        // byte rate
        w.Write((short)2);        // block align
        w.Write((short)16);       // bits per sample
        w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        w.Write(dataBytes);
        // Clamping before scaling keeps values inside short range. A full-scale sample maps to
        // ±32767.
        foreach (var f in mono) w.Write((short)(Math.Clamp(f, -1f, 1f) * 32767));
        w.Flush();
        // The stream is rewound so SoundPlayer reads from the RIFF header.
        ms.Position = 0;
        return ms;
    }
}
