using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Bralaria;

/// <summary>
/// The floating NOVACS AI orb / HUD companion.
///
/// A click-through WebView2 host that renders the embedded <c>orb.html</c>
/// WebGL scene with a transparent background.
///
/// If WebView2 or its Microsoft Edge runtime is not installed the orb degrades
/// to a clean static placeholder instead of crashing.
/// </summary>
public class NovacsOrb : Grid
{
    private readonly WebView2 _web;
    private readonly TextBlock _fallback;
    private bool _ready;
    private bool _voiceHandlerAttached;
    private bool _voiceWanted;

    // Messages posted before WebView2 is ready are buffered and flushed on load.
    private readonly Queue<string> _pending = new();

    private OrbState _state = OrbState.Idle;

    public NovacsOrb()
    {
        _web = new WebView2();
        _fallback = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(139, 124, 255)),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10),
            Visibility = Visibility.Collapsed
        };

        // Intentionally transparent / click-through: never steal a click from
        // the Stop button or the rest of the UI.
        MinHeight = 120;
        IsHitTestVisible = false;

        Children.Add(_web);
        Children.Add(_fallback);

        Loaded += (_, _) => InitialiseAsync();
        // Unloaded also fires on a tab switch, and a disposed WebView2 cannot start again; release it at shutdown.
        Dispatcher.ShutdownStarted += (_, _) => { try { _web.Dispose(); } catch { } };
    }

    // Current visual state (kept so MainWindow can push meaningful state).
    public OrbState State => _state;

    private async Task InitialiseAsync()
    {
        // Loaded fires again after every tab switch; once CoreWebView2 exists the control has
        // already started, so setup runs only once.
        if (_ready || _web.CoreWebView2 != null) return;

        try
        {
            // WebView2 needs a per-user writable data folder. The exe lives in
            // Program Files, which is read-only to a standard user, so give it
            // one under LocalAppData.
            string dataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Novacs Scanner", "WebView2");
            Directory.CreateDirectory(dataFolder);

            // Autoplay is allowed without a user gesture.
            var env = await CoreWebView2Environment.CreateAsync(
                userDataFolder: dataFolder,
                options: new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));

            await _web.EnsureCoreWebView2Async(env);

            var core = _web.CoreWebView2;
            if (core == null)
            {
                ShowFallback("NOVACS AI orb unavailable\n(WebView2 did not initialise)");
                return;
            }

            // Transparent so the desktop shows through every alpha-0 pixel.
            _web.DefaultBackgroundColor = System.Drawing.Color.Transparent;

            // Keep it a self-contained orb: no navigation chrome, no devtools.
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;

            // Attached before NavigateToString so the completion of this navigation cannot be
            // missed.
            core.NavigationCompleted += async (_, e) =>
            {
                if (!e.IsSuccess) { ShowFallback("orb failed to load"); return; }

                // Some machines raise NavigationCompleted even when WebGL is
                // unavailable; verify the page actually booted before trusting
                // it so we never get a permanent black rectangle.
                string probe = "";
                try { probe = await core.ExecuteScriptAsync("!!(window.novacs && window.novacs.ready)"); } catch { }
                // A thrown probe leaves the empty string, and anything without true counts as not
                // booted.
                if (probe?.Contains("true") != true)
                {
                    ShowFallback("NOVACS AI orb unavailable\n(no WebGL on this display adapter)");
                    return;
                }

                // Ready is set before the flush so later Send calls post directly. The current
                // state is pushed first, then the queued scripts in their original order.
                _ready = true;
                _ = PostAsync($"window.novacs.setState('{StateName(_state)}')");
                while (_pending.Count > 0) _ = PostAsync(_pending.Dequeue());
            };

            core.NavigateToString(LoadHtml());
        }
        catch (Exception)
        {
            // Runtime missing, blocked, or a sandbox issue — never let this take
            // down the scan UI.
            ShowFallback("NOVACS AI orb unavailable\n(WebView2 runtime not installed)");
        }
    }

    private void ShowFallback(string message)
    {
        _pending.Clear();   // the page never comes, so nothing queued for it is ever sent
        _fallback.Text = message;
        _fallback.Visibility = Visibility.Visible;
        _web.Visibility = Visibility.Collapsed;
    }

    private static string LoadHtml()
    {
        using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("orb.html")
            ?? throw new FileNotFoundException("Embedded resource 'orb.html' not found.");
        using var r = new StreamReader(s, System.Text.Encoding.UTF8);
        return r.ReadToEnd();
    }

    private async Task PostAsync(string script)
    {
        try
        {
            // Does nothing when the core is gone. Script failures are swallowed so a broken page
            // never throws into the UI.
            if (_web.CoreWebView2 == null) return;
            await _web.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch { }
    }

    private void Send(string script)
    {
        // Before load, scripts wait in the queue. Once the fallback is showing, nothing is queued
        // because the page will never arrive.
        if (!_ready) { if (_fallback.Visibility != Visibility.Visible) _pending.Enqueue(script); return; }
        _ = PostAsync(script);
    }

    /// <summary>
    /// Any unlisted value maps to idle.
    /// </summary>
    private static string StateName(OrbState state) => state switch
    {
        OrbState.Scanning => "scanning",
        OrbState.Thinking => "thinking",
        OrbState.Success => "success",
        OrbState.Threat => "threat",
        _ => "idle"
    };

    /// <summary>Switch the core's colour mood / motion profile.</summary>
    public void SetState(OrbState state)
    {
        // Repeated states send nothing. Before load, the latest state is still replayed from
        // _state by the ready handler.
        if (_state == state) return;
        _state = state;
        Send($"window.novacs.setState('{StateName(state)}')");
    }

    /// <summary>Show a speech / bubble-word message for a few seconds.</summary>
    public void Say(string message, int holdMs = 2600, bool threat = false)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        // JSON string-encode the message so quotes/newlines can't break out of
        // the injected script, then hand it straight to window.novacs.say().
        string jsArg = JsonSerializer.Serialize(message);
        // Booleans are written as lowercase JavaScript literals, and holdMs goes to the page
        // unchanged as an integer literal.
        Send($"window.novacs.say({jsArg}, {holdMs}, {(threat ? "true" : "false")})");
    }

    public void ClearMessages() => Send("window.novacs.clear()");

    /// <summary>Turn the spoken orb voice on/off. Returns whether it engaged.</summary>
    public async Task<bool> EnableVoiceAsync(bool enabled)
    {
        // Unlike Send, nothing is queued here. Before WebView2 starts, this simply reports that
        // voice did not engage.
        if (_web.CoreWebView2 == null) return false;

        // WebView2 raises PermissionRequested for the microphone when the page
        // calls navigator.mediaDevices.getUserMedia. Answer it from user intent
        // rather than silently granting mic access. Handler attached once; the
        // flag decides the answer.
        if (enabled && !_voiceHandlerAttached)
        {
            // The flag is set first so the handler is attached at most once; later calls only
            // change _voiceWanted.
            _voiceHandlerAttached = true;
            _web.CoreWebView2.PermissionRequested += (_, e) =>
            {
                if (e.PermissionKind == CoreWebView2PermissionKind.Microphone)
                    e.State = _voiceWanted ? CoreWebView2PermissionState.Allow
                                           : CoreWebView2PermissionState.Deny;
            };
        }

        // Set before calling the page, because getUserMedia inside voice() raises
        // PermissionRequested and the handler reads this flag at that moment.
        _voiceWanted = enabled;
        string result = await _web.CoreWebView2.ExecuteScriptAsync(
            "window.novacs.voice(" + (enabled ? "true" : "false") + ")");
        // ExecuteScriptAsync returns the result as JSON text, so a boolean true from the page
        // comes back as true.
        return result?.Contains("true") == true;
    }
}
