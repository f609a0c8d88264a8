/*
 * Hosts the audio visualizer control: it drives the frame clock, runs spectrum analysis off the UI
 * thread and draws every non-classic style. OnRendering, subscribed only while a source is
 * attached and the control is loaded and visible, limits the frame rate and queues an analysis
 * task. It then smooths the latest published frame into the back-layer arrays, advances the star
 * particles and classic meters, and invalidates three layers. The layers call DrawBackground, then
 * DrawScene with glow = true and glow = false, and all of them read the same published frame.
 * ApplyStyle picks the palette and rebuilds the frozen brushes and pens that the drawing code only
 * looks up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using SELVEZO.MediaStudio.Audio;
using SELVEZO.MediaStudio.Models;
using SELVEZO.MediaStudio.Services;

namespace SELVEZO.MediaStudio.Controls;

/// <summary>
/// WPF renderer core: style palettes, size-dependent brushes, the star background, the original styles and
/// the per-frame dispatch. The retro hardware styles live in AudioVisualizer.Classic.cs.
/// </summary>
public partial class AudioVisualizer
{
    /// <summary>
    /// Number of analysis bands; many formulas use 63 directly as BandCount − 1.
    /// </summary>
    private const int BandCount = 64;
    /// <summary>
    /// Star and streak opacity, and WithAlpha, are rounded to 16 steps (0/15 … 15/15) so brushes
    /// can be cached.
    /// </summary>
    private const int AlphaLevels = 16;

    private VisualizerService? _source;
    private bool _playbackActive;
    private bool _rendering;
    /// <summary>
    /// 0 or 1, set through Interlocked; it keeps at most one analysis task running.
    /// </summary>
    private int _analysisInFlight;
    private TimeSpan _lastRender;
    private TimeSpan _lastAnalysis;
    private double _time;
    private double _rotation;
    private long _lastBeatCount;
    private VisualizerStyle _styleMode;
    private Color[]? _albumColors;

    private readonly SpectrumEngine _engine = new(BandCount);
    /// <summary>
    /// Replaced, never modified, by each finished analysis; readers use Volatile.Read and keep one
    /// reference for the whole draw call.
    /// </summary>
    private SpectrumFrame _frame = new(BandCount);
    /// <summary>
    /// Slower-following copies of frame.Spread drawn as the back mountains and the inner halo
    /// shape.
    /// </summary>
    private readonly float[] _layerMid = new float[BandCount];
    private readonly float[] _layerBack = new float[BandCount];
    private readonly StarParticle[] _stars = new StarParticle[260];
    /// <summary>
    /// Fixed seed, so the star field and beat bursts follow the same random sequence on each run.
    /// </summary>
    private readonly Random _random = new(71291);
    /// <summary>
    /// Minimum seconds between rendered frames; see TargetFps.
    /// </summary>
    private double _frameInterval = 1.0 / 30;

    private readonly Brush[] _barBrushCache = new Brush[BandCount];
    private readonly Brush[] _barGlowCache = new Brush[BandCount];
    private readonly Brush[] _starBrushes = new Brush[6];
    private Brush _wavePrimaryBrush = Brushes.White;
    private Brush _waveFillBrush = Brushes.Transparent;
    private Brush _reflectionMask = Brushes.Transparent;
    private Brush _peakBrush = Brushes.White;
    private Brush _ledOffBrush = Brushes.Transparent;
    private Brush[] _ledRowBrushes = Array.Empty<Brush>();
    private Brush _beatFlashBrush = Brushes.Transparent;
    private Brush _vignette = Brushes.Transparent;
    private Brush _curtainMask = Brushes.Transparent;
    private readonly Pen[] _streakPens = new Pen[6];
    /// <summary>
    /// Indexed [star colour 0..5, alpha level 0..15] and rebuilt with the palette, so per-star
    /// drawing never allocates brushes.
    /// </summary>
    private readonly Brush[,] _starAlpha = new Brush[6, AlphaLevels];
    private readonly Pen[,] _streakAlpha = new Pen[6, AlphaLevels];
    /// <summary>
    /// Keyed by brush reference and alpha level; it is cleared when the brushes it was built from
    /// are replaced.
    /// </summary>
    private readonly Dictionary<(Brush, int), Brush> _alphaBrushes = new();
    private Pen _corePen = new(Brushes.White, 1.2);
    private Pen _glowPen = new(Brushes.White, 6);
    private Pen _glowLinePen = new(Brushes.White, 7);
    private Pen _linePen = new(Brushes.White, 2.4);
    private Pen _ringPen = new(Brushes.White, 1.4);
    private Color[] _palette = Palettes.Prism;
    /// <summary>
    /// One round-capped pen per band for the halo spokes, reused while that band's glow brush is
    /// unchanged.
    /// </summary>
    private readonly Dictionary<int, Pen> _barPens = new();

    public AudioVisualizer()
    {
        InitializeComponent();
        // Three stacked drawing layers: the background, a glow copy of the scene and the sharp
        // surface; the same DrawScene serves the last two.
        StarLayer.Draw = DrawBackground;
        GlowLayer.Draw = (dc, size) => DrawScene(dc, size, true);
        Surface.Draw = (dc, size) => DrawScene(dc, size, false);
        Loaded += (_, _) =>
        {
            // Stars are created on Loaded because SpawnStar places them across ActualWidth and
            // ActualHeight.
            CreateStars();
            ApplyStyle();
            UpdateRenderingSubscription();
        };
        Unloaded += (_, _) => StopRendering();
        IsVisibleChanged += (_, _) => UpdateRenderingSubscription();
        // The brushes rebuilt here do not use the size. The classic caches detect size changes
        // on their own in EnsureClassicCache.
        SizeChanged += (_, _) => RebuildPaletteBrushes();
    }

    /// <summary>
    /// Turns the background texture (star drift, halo particles, warp streaks) on or off; the main
    /// spectrum and the beat flash are always drawn. Read by the render path; default on.
    /// </summary>
    public bool BackgroundEffectsEnabled { get; set; } = true;

    /// <summary>
    /// When true and album colours were supplied (<see cref="SetAlbumColors"/>), the spectrum palette follows
    /// the cover art (except LED Matrix); otherwise each style's built-in palette is used.
    /// </summary>
    public bool FollowCoverColors { get; set; } = true;

    /// <summary>
    /// Minimum inner radius base for the radial styles and the halo particles: the halo radius is at least
    /// this value plus 14 DIPs.
    /// </summary>
    public double FocusRadius { get; set; } = 100;

    public VisualizerStyle StyleMode
    {
        get => _styleMode;
        set
        {
            // Every assignment reapplies the style, even when the value is unchanged.
            _styleMode = value;
            ApplyStyle();
        }
    }

    /// <summary>
    /// Centre (DIPs in this control) for the radial styles and background; when null or not positive, the
    /// point at half the width and 42% of the height is used.
    /// </summary>
    public Point? FocusCenter { get; set; }

    /// <summary>
    /// Frame-rate cap, clamped to 15–60; a non-positive value lifts the cap to 150 FPS. Reads back the
    /// rounded cap in FPS (30 before the first set).
    /// </summary>
    public int TargetFps
    {
        // Example: setting 45 stores 1/45 s; 100 is clamped to 60, 10 is raised to 15, and 0 or
        // less stores 1/150, which reads back as 150.
        get => (int)Math.Round(1.0 / _frameInterval);
        set => _frameInterval = value <= 0 ? 1.0 / 150 : 1.0 / Math.Clamp(value, 15, 60);
    }

    /// <summary>Human-readable name for a style; unknown values fall back to the enum's label.</summary>
    public static string DisplayName(VisualizerStyle style) => style switch
    {
        VisualizerStyle.SpectrumBars => "Neon Mirror Bars",
        VisualizerStyle.NeonEqualizer => "LED Matrix",
        VisualizerStyle.NeonNight => "Aurora Mountains",
        VisualizerStyle.RainbowSpectrum => "Prism Lumi Curtain",
        VisualizerStyle.DigitalPulse => "Dot Matrix",
        VisualizerStyle.MirrorWave => "Siri Waves",
        VisualizerStyle.MeteorSky => "Ember Burst",
        VisualizerStyle.CircleSpectrum => "Radial Halo",
        VisualizerStyle.NeonWave => "Neon Line",
        VisualizerStyle.CosmicWave => "Synthwave Waves",
        VisualizerStyle.MirrorSpectrum => "Monstercat Mirror",
        VisualizerStyle.StarfieldSpectrum => "Warp Starfield",
        VisualizerStyle.ClassicSpectrum => "Classic Spectrum (2000)",
        VisualizerStyle.HiFiVfd => "Hi-Fi VFD Display",
        VisualizerStyle.AnalogVu => "Analog VU Meters",
        VisualizerStyle.PhosphorScope => "Phosphor Oscilloscope",
        _ => style.ToString()
    };

    public void Attach(VisualizerService service)
    {
        _source = service;
        // The service is started before subscribing, so the first analysis can take a snapshot
        // from it.
        service.Start();
        UpdateRenderingSubscription();
    }

    public void Detach()
    {
        // Dropping the source also stops TryQueueAnalysisFrame from starting new work; a task
        // already running still publishes its frame.
        _playbackActive = false;
        _source = null;
        StopRendering();
    }

    public void SetPlaybackActive(bool active)
    {
        // Playback state is read at queue time: while it is false, analyses publish empty bands,
        // which lets the engine decay the display.
        _playbackActive = active;
        UpdateRenderingSubscription();
    }

    /// <summary>
    /// Supplies the cover art's dominant colours so the spectrum palettes follow the album.
    /// Null, empty or a single colour reverts to the style default.
    /// </summary>
    public void SetAlbumColors(IReadOnlyList<Color>? colors)
    {
        // The colours are copied; fewer than two clears the album palette, so ApplyStyle falls
        // back to the style's own palette.
        _albumColors = colors is { Count: >= 2 } ? colors.ToArray() : null;
        ApplyStyle();
    }

    private void UpdateRenderingSubscription()
    {
        // Render only while attached to a source, loaded and visible.
        var shouldRender = _source is not null && IsLoaded && IsVisible;
        // `_rendering` prevents a second subscription when this runs again while already
        // rendering.
        if (shouldRender && !_rendering)
        {
            CompositionTarget.Rendering += OnRendering;
            _rendering = true;
        }
        else if (!shouldRender)
        {
            StopRendering();
        }
    }

    private void StopRendering()
    {
        // CompositionTarget.Rendering subscriptions keep the whole visualizer tree rooted, so every
        // detach path (unload, visibility, explicit detach) unsubscribes.
        if (!_rendering) return;
        CompositionTarget.Rendering -= OnRendering;
        _rendering = false;
    }

    /// <summary>
    /// Styles listed here draw nothing in the glow pass, so ApplyStyle collapses the glow layer for
    /// them.
    /// </summary>
    private static bool UsesGlow(VisualizerStyle style) =>
        style is not (VisualizerStyle.NeonEqualizer or VisualizerStyle.ClassicSpectrum or VisualizerStyle.AnalogVu);

    private void ApplyStyle()
    {
        // Album colours win when supplied and enabled, except for LED Matrix, which keeps its own palette.
        _palette = StyleMode switch
        {
            _ when _albumColors is not null && FollowCoverColors && StyleMode != VisualizerStyle.NeonEqualizer => _albumColors,
            VisualizerStyle.SpectrumBars or VisualizerStyle.RainbowSpectrum => Palettes.Prism,
            VisualizerStyle.NeonNight or VisualizerStyle.CircleSpectrum
            or VisualizerStyle.MirrorSpectrum => Palettes.Aurora,
            VisualizerStyle.NeonWave or VisualizerStyle.CosmicWave => Palettes.Synthwave,
            VisualizerStyle.MeteorSky => Palettes.Ember,
            VisualizerStyle.DigitalPulse or VisualizerStyle.StarfieldSpectrum => Palettes.SteelIce,
            VisualizerStyle.MirrorWave => Palettes.Siri,
            _ => Palettes.Prism
        };

        // The glow layer is shown only for styles that draw a glow pass.
        GlowLayer.Visibility = UsesGlow(StyleMode) ? Visibility.Visible : Visibility.Collapsed;

        // Each style gets a near-black base colour; all four classic styles share one.
        Root.Background =
            new SolidColorBrush(StyleMode switch
            {
                VisualizerStyle.ClassicSpectrum or VisualizerStyle.HiFiVfd or VisualizerStyle.AnalogVu
                    or VisualizerStyle.PhosphorScope => Color.FromRgb(8, 8, 9),
                VisualizerStyle.MeteorSky => Color.FromRgb(10, 5, 8),       // dark base the ember gradient glows off
                VisualizerStyle.NeonWave or VisualizerStyle.CosmicWave
                    => Color.FromRgb(9, 4, 20),                              // deep night background
                VisualizerStyle.NeonEqualizer or VisualizerStyle.DigitalPulse
                    => Color.FromRgb(4, 7, 10),                              // dark LED board
                _ => Color.FromRgb(5, 7, 13)
            });
        // Order matters: RebuildPaletteBrushes builds `_ringPen` from `_peakBrush`, which
        // RebuildBarBrushCache sets.
        RebuildBarBrushCache();
        RebuildPaletteBrushes();
    }

    /// <summary>
    /// Rebuilds the per-band bar brushes, the star/streak brushes at every alpha level, the LED row colours and
    /// the beat flash from the current palette. Called on every style/palette change, never per frame.
    /// </summary>
    private void RebuildBarBrushCache()
    {
        for (var i = 0; i < BandCount; i++)
        {
            // Band i samples the palette at i/63, so band 0 takes the first colour and band 63 the
            // last.
            var c = Palettes.Sample(_palette, i / 63.0);
            // A vertical gradient from a lightened top to a slightly transparent base colour for
            // the sharp pass; the flat colour below is used for glow.
            _barBrushCache[i] = Freeze(new LinearGradientBrush(Lighten(c, 0.35), Color.FromArgb(200, c.R, c.G, c.B), 90));
            _barGlowCache[i] = Freeze(new SolidColorBrush(c));
        }
        // The cached alpha copies point at the old brushes, so they are dropped here.
        _alphaBrushes.Clear();

        for (var s = 0; s < _starBrushes.Length; s++)
        {
            // Six star colours at palette positions 0, 0.2 … 1.0, lightened 45% toward white.
            var c = Lighten(Palettes.Sample(_palette, s / 5.0), 0.45);
            _starBrushes[s] = Freeze(new SolidColorBrush(c));
            _streakPens[s] = Freeze(new Pen(_starBrushes[s], 1.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
            for (var a = 0; a < AlphaLevels; a++)
            {
                // Level a has opacity a/15; level 0 is fully transparent, and the draw code skips
                // it.
                _starAlpha[s, a] = Freeze(new SolidColorBrush(c) { Opacity = a / 15.0 });
                _streakAlpha[s, a] = Freeze(new Pen(_starAlpha[s, a], 1.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
            }
        }

        _peakBrush = Freeze(new SolidColorBrush(Color.FromRgb(245, 247, 255)));
        _ledOffBrush = Freeze(new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)));
        // LED rows: green → lime up to 60%, lime → amber to 85%, amber → red at the top.
        _ledRowBrushes = Enumerable.Range(0, 20).Select(r =>
        {
            // Example over the 20 LED rows: row 11 (t = 0.58) is nearly lime, row 12 (t = 0.63)
            // has started toward amber, and row 17 (t = 0.89) is blending from amber to red.
            var t = r / 19.0;
            return Freeze(new SolidColorBrush(t < 0.6
                ? Mix(Color.FromRgb(57, 255, 136), Color.FromRgb(214, 255, 74), t / 0.6)
                : t < 0.85
                    ? Mix(Color.FromRgb(214, 255, 74), Color.FromRgb(255, 176, 46), (t - 0.6) / 0.25)
                    : Mix(Color.FromRgb(255, 176, 46), Color.FromRgb(255, 59, 79), (t - 0.85) / 0.15)));
        }).ToArray();
        _corePen = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)), 1.3));
        var mid = Palettes.Sample(_palette, 0.5);
        // The beat flash fades from the palette's middle colour at alpha 150 in the centre to
        // transparent at the edge.
        _beatFlashBrush = Freeze(new RadialGradientBrush(Color.FromArgb(150, mid.R, mid.G, mid.B), Color.FromArgb(0, mid.R, mid.G, mid.B)));
    }

    /// <summary>Rebuilds the palette gradients, line pens and masks. Render-thread only.</summary>
    private void RebuildPaletteBrushes()
    {
        // Also runs on SizeChanged, so the alpha cache is emptied on every resize.
        _alphaBrushes.Clear();
        var stops = new GradientStopCollection();
        // A single-colour palette gets one stop at offset 0; otherwise the stops are spread evenly
        // from 0 to 1.
        for (var i = 0; i < _palette.Length; i++)
            stops.Add(new GradientStop(_palette[i], _palette.Length == 1 ? 0 : i / (double)(_palette.Length - 1)));
        // Angle 0 gives a left-to-right gradient, so line and wave colours follow frequency across
        // the control.
        _wavePrimaryBrush = Freeze(new LinearGradientBrush(stops, 0));

        // Same stops at alpha 150, used to fill areas under the lines.
        var fill = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        foreach (var stop in stops)
            fill.GradientStops.Add(new GradientStop(Color.FromArgb(150, stop.Color.R, stop.Color.G, stop.Color.B), stop.Offset));
        _waveFillBrush = Freeze(fill);

        // Angle 90 fades from top to bottom: the reflection is brightest next to the baseline.
        _reflectionMask = Freeze(new LinearGradientBrush(Color.FromArgb(90, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90));
        _glowPen = Freeze(new Pen(_wavePrimaryBrush, 6));
        _glowLinePen = Freeze(new Pen(_wavePrimaryBrush, 7));
        _linePen = Freeze(new Pen(_wavePrimaryBrush, 2.4));
        _ringPen = Freeze(new Pen(_peakBrush, 1.4) { DashStyle = DashStyles.Dot });
        // Transparent at the top to opaque at the bottom, used as the curtain's opacity mask.
        _curtainMask = Freeze(new LinearGradientBrush(Color.FromArgb(0, 255, 255, 255), Color.FromArgb(255, 255, 255, 255), 90));
        _vignette = Freeze(new RadialGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(150, 0, 0, 0)) { RadiusX = 0.75, RadiusY = 0.75 });
        // The vignette is a layer fill, not drawn by any DrawingContext here.
        VignetteLayer.Fill = _vignette;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (e is not RenderingEventArgs rendering) return;

        var now = rendering.RenderingTime;
        // Frame limiter: at a 30 FPS cap the threshold is 0.0307 s, so on a 60 Hz display every
        // other callback is skipped. The 0.92 factor lets a frame that arrives slightly early
        // still pass.
        var dt = (now - _lastRender).TotalSeconds;
        if (dt < _frameInterval * 0.92) return; // frame limiter
        _lastRender = now;
        // Clamped so a stall or the first callback (with `_lastRender` at zero) moves animations
        // by at most 0.1 s.
        dt = Math.Clamp(dt, 1.0 / 120, 0.1);
        _time += dt;

        // Queues the next analysis; the frame read below is the last one published, which may come
        // from an earlier callback.
        TryQueueAnalysisFrame(now);
        var frame = Volatile.Read(ref _frame);
        // A changed BeatCount means a new beat was detected, so OnBeat runs once per beat even if
        // several frames share it.
        if (frame.BeatCount != _lastBeatCount)
        {
            _lastBeatCount = frame.BeatCount;
            OnBeat(frame);
        }

        // Rotation speeds up with the beat value; RenderCircleSpectrum turns the halo by 15% of
        // it.
        _rotation += dt * (0.12 + frame.Beat * 0.9);
        // Slower-following copies of the spectrum for the back layers.
        for (var i = 0; i < BandCount; i++)
        {
            // Fixed per-frame factors, not scaled by dt: the mid layer rises 35% and falls 8% of
            // the gap per frame, and the back layer rises 20% and falls 4%, so the back layers lag
            // and linger.
            _layerMid[i] += (frame.Spread[i] - _layerMid[i]) * (frame.Spread[i] > _layerMid[i] ? 0.35f : 0.08f);
            _layerBack[i] += (frame.Spread[i] - _layerBack[i]) * (frame.Spread[i] > _layerBack[i] ? 0.2f : 0.04f);
        }
        UpdateStars(dt, frame);
        // Classic meter state advances here on every rendered frame, even while a non-classic
        // style is shown.
        UpdateClassicMeters(dt, frame);

        // All three layers repaint on each accepted callback; each of them reads `_frame` again.
        StarLayer.InvalidateVisual();
        GlowLayer.InvalidateVisual();
        Surface.InvalidateVisual();
    }

    /// <summary>
    /// The analysis never waits on the render thread: a worker snapshots the source ring and publishes a
    /// new frame; rendering only reads the latest one.
    /// </summary>
    private void TryQueueAnalysisFrame(TimeSpan now)
    {
        // A local copy, so Detach setting `_source` to null cannot affect a task already queued.
        var source = _source;
        // Returns at once if an analysis is still running; rendering never waits for one.
        if (source is null || Interlocked.CompareExchange(ref _analysisInFlight, 1, 0) != 0) return;
        // Time since the last queued analysis, clamped to 1/120…0.25 s and passed to the engine's
        // smoothing.
        var dt = (float)Math.Clamp((now - _lastAnalysis).TotalSeconds, 1.0 / 120, 0.25);
        _lastAnalysis = now;
        var active = _playbackActive;
        _ = Task.Run(() =>
        {
            try
            {
                // While playing, the task takes the latest 2048 samples from the source; otherwise
                // it analyses nothing and feeds zero bands.
                var wave = active ? source.Snapshot(2048) : Array.Empty<float>();
                var analysis = active
                    ? SpectrumEngine.AnalyzeBands(wave, source.SampleRate, BandCount, 30f, 16000f)
                    : new float[BandCount];
                // A new frame object for each analysis. The render thread therefore never sees a
                // half-filled frame, and RenderScope can detect a new block by reference.
                var next = new SpectrumFrame(BandCount);
                _engine.Process(analysis, dt, active, next);
                ClassicMeters.Fill(next, wave);
                Volatile.Write(ref _frame, next);
            }
            catch { }
            finally { Volatile.Write(ref _analysisInFlight, 0); }
        });
    }

    private void CreateStars()
    {
        // Initial stars get random ages, so the halo does not start with every particle on the
        // ring.
        for (var i = 0; i < _stars.Length; i++) _stars[i] = SpawnStar(true);
    }

    private StarParticle SpawnStar(bool randomAge) => new()
    {
        X = _random.NextDouble() * Math.Max(1, ActualWidth),
        Y = _random.NextDouble() * Math.Max(1, ActualHeight),
        Z = 0.15 + _random.NextDouble() * 0.85,
        Speed = 0.3 + _random.NextDouble(),
        Size = 0.6 + _random.NextDouble() * 1.9,
        Alpha = 0.25 + _random.NextDouble() * 0.6,
        Angle = _random.NextDouble() * Math.PI * 2,
        Life = randomAge ? _random.NextDouble() : 0,
        Color = _random.Next(6)
    };

    private void OnBeat(SpectrumFrame frame)
    {
        // Only the ember and halo styles react: 34 or 18 randomly chosen particles restart at the
        // ring at a higher speed.
        if (StyleMode is not (VisualizerStyle.MeteorSky or VisualizerStyle.CircleSpectrum)) return;
        var count = StyleMode == VisualizerStyle.MeteorSky ? 34 : 18;
        for (var i = 0; i < count; i++)
        {
            var index = _random.Next(_stars.Length);
            _stars[index] = SpawnStar(false) with { Life = 0, Speed = 1.4 + _random.NextDouble() * 2.2 };
        }
    }

    private void UpdateStars(double dt, SpectrumFrame frame)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0) return;
        // Example: Bass 0.5 and Beat 0.2 give 1 + 2 + 0.6 = 3.6 times the normal halo travel
        // speed.
        double boost = 1f + frame.Bass * 4f + frame.Beat * 3f;
        for (var i = 0; i < _stars.Length; i++)
        {
            // A ref local, so changes and respawns are written straight into the array slot.
            ref var star = ref _stars[i];
            if (StyleMode is VisualizerStyle.MeteorSky or VisualizerStyle.CircleSpectrum)
            {
                // Halo particles fly outward and respawn at the ring.
                star.Life += dt * star.Speed * 0.12 * boost;
                // Life goes from 0 at the ring to 1 at full reach; after that the particle
                // respawns with Life 0.
                if (star.Life > 1) star = SpawnStar(false);
            }
            else if (StyleMode == VisualizerStyle.StarfieldSpectrum)
            {
                // Warp: stars approach the viewer and respawn far away.
                star.Z -= dt * (0.12 + frame.Energy * 0.9 + frame.Beat * 0.6) * star.Speed;
                // Z shrinks toward the viewer; at 0.02 the star respawns at the far plane, Z = 1.
                if (star.Z <= 0.02) star = SpawnStar(false) with { Z = 1 };
            }
            else
            {
                // Slow upward drift with a gentle sway.
                star.Y -= dt * 9 * star.Speed * (1f + frame.Energy * 2f);
                star.X += Math.Sin(_time * 0.5 + star.Angle) * dt * 4;
                // Drifting stars leaving the top re-enter 4 DIPs below the bottom edge.
                if (star.Y < -4) star = SpawnStar(false) with { Y = height + 4 };
            }
        }
    }

    private Point Center()
    {
        // Both coordinates must be positive to use FocusCenter; otherwise the default point is
        // used.
        if (FocusCenter is { } focus && focus.X > 0 && focus.Y > 0) return focus;
        return new Point(ActualWidth / 2, ActualHeight * 0.42);
    }

    private void DrawBackground(DrawingContext dc, Size size)
    {
        var frame = Volatile.Read(ref _frame);
        var center = Center();
        // The classic styles have their own boards and draw no background or beat flash.
        if (IsClassic(StyleMode)) return;

        if (BackgroundEffectsEnabled)
        {
            if (StyleMode is VisualizerStyle.MeteorSky or VisualizerStyle.CircleSpectrum)
            {
                var inner = HaloRadius(size, frame);
                var reach = Math.Max(size.Width, size.Height) * 0.7;
                foreach (var star in _stars)
                {
                    // Particles travel from the halo radius outward by up to 70% of the larger
                    // side and fade as Life approaches 1.
                    var r = inner + star.Life * reach;
                    var x = center.X + Math.Cos(star.Angle) * r;
                    var y = center.Y + Math.Sin(star.Angle) * r;
                    var level = AlphaLevel(star.Alpha * (1 - star.Life));
                    if (level > 0) dc.DrawEllipse(_starAlpha[star.Color, level], null, new Point(x, y), star.Size, star.Size);
                }
            }
            else if (StyleMode == VisualizerStyle.StarfieldSpectrum)
            {
                foreach (var star in _stars)
                {
                    // Perspective: Z = 0.5 doubles the star's offset from the screen centre, then
                    // scales it by 0.35 around the focus point.
                    var k = 1 / star.Z;
                    var x = center.X + (star.X - size.Width / 2) * k * 0.35;
                    var y = center.Y + (star.Y - size.Height / 2) * k * 0.35;
                    if (x < -10 || y < -10 || x > size.Width + 10 || y > size.Height + 10) continue;
                    var radius = star.Size * (1.2 - star.Z) * 1.6;
                    // The tail is projected at a slightly larger Z, so the streak points back
                    // toward the centre; higher energy lengthens it.
                    var tailK = 1 / Math.Min(1, star.Z + 0.05 + frame.Energy * 0.12);
                    var tail = new Point(center.X + (star.X - size.Width / 2) * tailK * 0.35, center.Y + (star.Y - size.Height / 2) * tailK * 0.35);
                    var level = AlphaLevel(Math.Clamp((1 - star.Z) * 1.5, 0, 1) * star.Alpha);
                    if (level == 0) continue;
                    dc.DrawLine(_streakAlpha[star.Color, level], tail, new Point(x, y));
                    dc.DrawEllipse(_starAlpha[star.Color, level], null, new Point(x, y), radius, radius);
                }
            }
            else
            {
                foreach (var star in _stars)
                {
                    // Only the farther half of the stars (Z ≥ 0.55) is drawn in drift mode, at
                    // reduced alpha.
                    if (star.Z < 0.55) continue;
                    var level = AlphaLevel(star.Alpha * 0.55);
                    if (level > 0) dc.DrawEllipse(_starAlpha[star.Color, level], null, new Point(star.X, star.Y), star.Size * 0.8, star.Size * 0.8);
                }
            }
        }

        // The beat flash does not depend on BackgroundEffectsEnabled; it fades in and out with
        // frame.Beat.
        if (frame.Beat > 0.02)
        {
            var flash = Math.Max(size.Width, size.Height) * 0.45;
            dc.DrawEllipse(WithAlpha(_beatFlashBrush, frame.Beat * 0.55), null, center, flash, flash * 0.8);
        }
    }

    private void DrawScene(DrawingContext dc, Size size, bool glow)
    {
        var frame = Volatile.Read(ref _frame);
        // Classic styles are routed before the switch below and never reach its default branch.
        if (IsClassic(StyleMode))
        {
            DrawClassic(dc, size, frame, glow);
            return;
        }
        switch (StyleMode)
        {
            case VisualizerStyle.NeonEqualizer: if (!glow) RenderLed(dc, size, frame); break;
            case VisualizerStyle.NeonNight: RenderMountains(dc, size, frame, glow, false); break;
            case VisualizerStyle.RainbowSpectrum: RenderLumi(dc, size, frame, glow); break;
            case VisualizerStyle.DigitalPulse: RenderDots(dc, size, frame, glow); break;
            case VisualizerStyle.MirrorWave:
            case VisualizerStyle.CosmicWave: RenderWave(dc, size, frame, glow); break;
            case VisualizerStyle.MeteorSky:
            case VisualizerStyle.CircleSpectrum: RenderCircleSpectrum(dc, size, frame, glow); break;
            case VisualizerStyle.NeonWave: RenderNeonLine(dc, size, frame, glow); break;
            case VisualizerStyle.MirrorSpectrum: RenderMonstercat(dc, size, frame, glow); break;
            case VisualizerStyle.StarfieldSpectrum: RenderMountains(dc, size, frame, glow, true); break;
            default: RenderMirrorBars(dc, size, frame, glow); break;
        }
    }

    private void RenderMirrorBars(DrawingContext dc, Size size, SpectrumFrame f, bool glow)
    {
        const int bars = 48;
        var baseY = size.Height * 0.86;
        var maxH = size.Height * 0.34;
        var slot = size.Width / bars;
        var barW = slot * 0.68;
        var gap = (slot - barW) / 2;
        var pulse = 1 + f.Beat * 0.06;
        // The reflection is 35% of the bar area's height, limited by the space left under the
        // baseline.
        var reflectH = Math.Min(maxH * 0.35, size.Height - baseY - 2);
        if (!glow && reflectH > 1)
        {
            dc.PushOpacity(0.22);
            dc.PushOpacityMask(_reflectionMask);
            // A transparent rectangle gives the masked content the whole strip as its bounds, so
            // the relative mask gradient spans the strip rather than just the bars.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, baseY + 3, size.Width, reflectH));
            for (var i = 0; i < bars; i++)
            {
                var band = BandIndex(i, bars);
                // Reflections are 35% of the bar heights, capped at the strip height.
                var h = Math.Min(Math.Max(2, Math.Pow(f.Spread[band], 0.9) * maxH * pulse) * 0.35, reflectH);
                if (h > 1) dc.DrawRoundedRectangle(_barBrushCache[band], null, new Rect(i * slot + gap, baseY + 3, barW, h), barW / 2, barW / 2);
            }
            // Pops the opacity mask and then the opacity pushed above.
            dc.Pop();
            dc.Pop();
        }
        for (var i = 0; i < bars; i++)
        {
            var band = BandIndex(i, bars);
            var h = Math.Max(2, Math.Pow(f.Spread[band], 0.9) * maxH * pulse);
            var rect = new Rect(i * slot + gap, baseY - h, barW, h);
            if (glow)
            {
                dc.DrawRoundedRectangle(_barGlowCache[band], null, rect, barW / 2, barW / 2);
            }
            else
            {
                dc.DrawRoundedRectangle(_barBrushCache[band], null, rect, barW / 2, barW / 2);
                var peak = Math.Max(2, Math.Pow(f.Peaks[band], 0.9) * maxH * pulse);
                // Peak caps float 6 DIPs above their held peak height, with the same beat pulse as
                // the bars.
                dc.DrawRoundedRectangle(_peakBrush, null, new Rect(rect.X, baseY - peak - 6, barW, 2.5), 1.2, 1.2);
            }
        }
    }

    private void RenderLed(DrawingContext dc, Size size, SpectrumFrame f)
    {
        const int columns = 40;
        // Rows come from the 20 LED row colours built in RebuildBarBrushCache.
        var rows = _ledRowBrushes.Length;
        var top = size.Height * 0.5;
        var bottom = size.Height * 0.92;
        var cellH = (bottom - top) / rows;
        var cellW = size.Width / columns;
        for (var i = 0; i < columns; i++)
        {
            var band = BandIndex(i, columns);
            var lit = (int)Math.Round(f.Spread[band] * rows);
            // The peak row is clamped to the board; a peak on row 0 is not lit separately.
            var peak = Math.Clamp((int)Math.Round(f.Peaks[band] * rows), 0, rows - 1);
            for (var row = 0; row < rows; row++)
            {
                var cell = new Rect(i * cellW + cellW * 0.14, bottom - (row + 1) * cellH + cellH * 0.18, cellW * 0.72, cellH * 0.64);
                // A cell is lit below the level or on the peak row; every other cell uses the dim
                // off brush.
                var brush = row < lit || (row == peak && peak > 0) ? _ledRowBrushes[row] : _ledOffBrush;
                dc.DrawRoundedRectangle(brush, null, cell, 1.5, 1.5);
            }
        }
    }

    private void RenderLumi(DrawingContext dc, Size size, SpectrumFrame f, bool glow)
    {
        const int strips = 56;
        var slot = size.Width / strips;
        var top = size.Height * 0.42;
        dc.PushOpacityMask(_curtainMask);
        for (var i = 0; i < strips; i++)
        {
            var band = BandIndex(i, strips);
            // An exponent below 1 lifts quiet bands; strips under 0.02 are skipped.
            var level = Math.Pow(f.Levels[band], 0.8);
            if (level < 0.02) continue;
            // The opacity follows the level through WithAlpha's 16 steps; the glow pass uses 80%
            // of it.
            dc.DrawRectangle(WithAlpha(glow ? _barGlowCache[band] : _barBrushCache[band], glow ? level * 0.8 : level), null,
                new Rect(i * slot + slot * 0.1, top, slot * 0.8, size.Height - top));
        }
        dc.Pop();
    }

    private void RenderDots(DrawingContext dc, Size size, SpectrumFrame f, bool glow)
    {
        const int columns = 44;
        const int rows = 16;
        var cellW = size.Width / columns;
        var top = size.Height * 0.5;
        var cellH = size.Height * 0.44 / rows;
        for (var i = 0; i < columns; i++)
        {
            var band = BandIndex(i, columns);
            double lit = f.Spread[band] * rows;
            for (var row = 0; row < rows; row++)
            {
                // Partial fill of the top dot: a lit value of 3.4 fills rows 0–2 fully and row 3
                // at 0.4, which gives that dot a radius factor of 0.18 + 0.088.
                var fill = Math.Clamp(lit - row, 0, 1);
                // The glow pass draws only lit dots; unlit ones would add grey blur.
                if (fill <= 0 && glow) continue;
                var radius = Math.Min(cellW, cellH) * (fill > 0 ? 0.18 + 0.22 * fill : 0.1);
                var centre = new Point(i * cellW + cellW / 2, top + (rows - row - 0.5) * cellH);
                if (fill <= 0) dc.DrawEllipse(_ledOffBrush, null, centre, radius, radius);
                else dc.DrawEllipse(glow ? _barGlowCache[band] : _barBrushCache[band], null, centre, radius, radius);
            }
        }
    }

    private void RenderMountains(DrawingContext dc, Size size, SpectrumFrame f, bool glow, bool low = false)
    {
        var baseY = size.Height * (low ? 0.96 : 0.93);
        var maxH = size.Height * (low ? 0.24 : 0.36);
        // Back to front: the slowest copy, then the medium one, then the live spread; the back
        // layers are drawn slightly taller and more transparent.
        float[][] layers = { _layerBack, _layerMid, f.Spread };
        double[] scales = { 1.12, 1.04, 1.0 };
        double[] alphas = { 0.28, 0.45, 0.85 };
        for (var l = 0; l < layers.Length; l++)
        {
            var points = new List<Point>(66);
            for (var i = 0; i < BandCount; i++)
                points.Add(new Point(size.Width * i / 63.0, baseY - Math.Pow(layers[l][i], 0.9) * maxH * scales[l]));
            // Each layer is filled down to 2 DIPs below the baseline, so the fill meets the bottom
            // with no gap.
            var area = SmoothPath(points, false, baseY + 2);
            dc.DrawGeometry(WithAlpha(_waveFillBrush, glow ? alphas[l] * 0.7 : alphas[l]), null, area);
            // Only the front layer gets an outline.
            if (l == layers.Length - 1)
                dc.DrawGeometry(null, glow ? _glowPen : _corePen, SmoothPath(points, false, null));
        }
    }

    private void RenderWave(DrawingContext dc, Size size, SpectrumFrame f, bool glow)
    {
        var mid = size.Height * 0.72;
        // Amplitude grows with energy (5% to 35% of the height) and gets up to 25% extra on a
        // beat.
        var amp = size.Height * (0.05 + 0.3 * f.Energy) * (1 + f.Beat * 0.25);
        const int waves = 4;
        const int steps = 140;
        for (var w = 0; w < waves; w++)
        {
            // Frequency rises with the spectral centroid; alternate waves move in opposite
            // directions.
            var freq = 1.6 + f.Centroid * 3.2 + w * 0.45;
            var phase = _time * (1.2 + 2.6 * f.Energy) * (w % 2 == 0 ? 1 : -1) + w * 1.3;
            var height = amp * (1 - w * 0.18);
            var points = new List<Point>(steps + 1);
            for (var i = 0; i <= steps; i++)
            {
                var x = -2.0 + 4.0 * i / steps;
                // Envelope 1 at the centre (x = 0) and 0.2⁴ ≈ 0.0016 at x = ±2, so each wave is
                // pinned to the midline at both edges.
                var envelope = Math.Pow(4 / (4 + Math.Pow(x, 4)), 4);
                points.Add(new Point(size.Width * i / steps, mid + height * envelope * Math.Sin(freq * x - phase)));
            }
            // The upper curve is mirrored around the midline and reversed, so together they trace
            // one closed outline.
            var mirrored = points.Select(p => new Point(p.X, 2 * mid - p.Y)).Reverse();
            var shape = Polygon(points.Concat(mirrored).ToList());
            // Wave w takes its colour from band w/4·63: bands 0, 15, 31 and 47.
            var brush = _barGlowCache[(int)((double)w / waves * 63)];
            dc.DrawGeometry(WithAlpha(brush, glow ? 0.5 : 0.3), null, shape);
            if (!glow) dc.DrawGeometry(null, _corePen, Polyline(points));
        }
    }

    private void RenderCircleSpectrum(DrawingContext dc, Size size, SpectrumFrame f, bool glow)
    {
        var center = Center();
        var inner = HaloRadius(size, f);
        var reach = Math.Min(size.Width, size.Height) * 0.15;
        const int count = 128;
        var outer = new List<Point>(count);
        var back = new List<Point>(count);
        for (var i = 0; i < count; i++)
        {
            // Bands 0–63 for the first half of the circle, then 63 back to 0, so the ring is
            // symmetric and both halves meet at the same band.
            var band = i < BandCount ? i : count - 1 - i;
            // In screen coordinates, angle π/2 points below the centre, so band 0 starts at the
            // bottom; the whole ring turns slowly with `_rotation`.
            var angle = Math.PI / 2 + Math.PI * 2 * i / count + _rotation * 0.15;
            var level = Math.Pow(f.Spread[band], 0.85);
            outer.Add(new Point(center.X + Math.Cos(angle) * (inner + level * reach), center.Y + Math.Sin(angle) * (inner + level * reach)));
            var backLevel = Math.Pow(_layerMid[band], 0.85);
            back.Add(new Point(center.X + Math.Cos(angle) * (inner + backLevel * reach * 0.7), center.Y + Math.Sin(angle) * (inner + backLevel * reach * 0.7)));
        }
        var backShape = SmoothPath(back, true, null);
        var shape = SmoothPath(outer, true, null);
        dc.PushOpacity(glow ? 0.55 : 0.35);
        // The back shape uses one fixed band colour.
        dc.DrawGeometry(_barGlowCache[48], null, backShape);
        dc.Pop();
        dc.PushOpacity(glow ? 0.9 : 0.55);
        dc.DrawGeometry(_waveFillBrush, null, shape);
        dc.Pop();
        // The glow pass draws only the two filled shapes.
        if (glow) return;

        // A spoke for every second point, 64 in all, each 92% as long as its outline reach.
        for (var i = 0; i < count; i += 2)
        {
            var band = i < BandCount ? i : count - 1 - i;
            var angle = Math.PI / 2 + Math.PI * 2 * i / count + _rotation * 0.15;
            var level = Math.Pow(f.Spread[band], 0.85);
            var from = new Point(center.X + Math.Cos(angle) * (inner + 2), center.Y + Math.Sin(angle) * (inner + 2));
            var to = new Point(center.X + Math.Cos(angle) * (inner + 4 + level * reach * 0.92), center.Y + Math.Sin(angle) * (inner + 4 + level * reach * 0.92));
            dc.DrawLine(BarPen(band), from, to);
        }
        dc.DrawGeometry(null, _corePen, shape);
        // A dotted ring 6 DIPs inside the halo radius.
        dc.DrawEllipse(null, _ringPen, center, inner - 6, inner - 6);
    }

    private void RenderNeonLine(DrawingContext dc, Size size, SpectrumFrame f, bool glow)
    {
        var mid = size.Height * 0.72;
        var maxH = size.Height * 0.22;
        var upper = new List<Point>(BandCount);
        var lower = new List<Point>(BandCount);
        for (var i = 0; i < BandCount; i++)
        {
            var x = size.Width * i / 63.0;
            var h = Math.Pow(f.Spread[i], 0.9) * maxH * (1 + f.Beat * 0.1);
            upper.Add(new Point(x, mid - h));
            // A second, lower line under the midline at 60% height, drawn at reduced opacity.
            lower.Add(new Point(x, mid + h * 0.6));
        }
        var pen = glow ? _glowLinePen : _linePen;
        dc.DrawGeometry(null, pen, SmoothPath(upper, false, null));
        dc.PushOpacity(0.55);
        dc.DrawGeometry(null, pen, SmoothPath(lower, false, null));
        dc.Pop();
        // A thin white core is stroked over the coloured line in the sharp pass.
        if (!glow) dc.DrawGeometry(null, _corePen, SmoothPath(upper, false, null));
    }

    private void RenderMonstercat(DrawingContext dc, Size size, SpectrumFrame f, bool glow)
    {
        const int half = 32;
        var baseY = size.Height * 0.72;
        var maxH = size.Height * 0.24;
        var slot = size.Width / (half * 2);
        var barW = slot * 0.62;
        for (var i = 0; i < half * 2; i++)
        {
            // Mirrored from the centre: slot 0 and slot 63 both show band 63 and the two middle
            // slots show band 0; BandIndex maps 0..31 onto 0..63.
            var band = BandIndex(i < half ? half - 1 - i : i - half, half);
            var h = Math.Max(1.5, Math.Pow(f.Spread[band], 0.9) * maxH * (1 + f.Beat * 0.08));
            var rect = new Rect(i * slot + (slot - barW) / 2, baseY - h, barW, h);
            var brush = glow ? _barGlowCache[band] : _barBrushCache[band];
            dc.DrawRoundedRectangle(brush, null, rect, barW / 2, barW / 2);
            // A 45%-opacity reflection 70% as tall hangs below the baseline.
            dc.DrawRoundedRectangle(WithAlpha(brush, 0.45), null, new Rect(rect.X, baseY + 2, barW, h * 0.7), barW / 2, barW / 2);
        }
    }

    /// <summary>
    /// Example: FocusRadius 100 in an 800×400 control gives max(114, 64) = 114, then up to 7% more
    /// with bass and 3% more with the beat.
    /// </summary>
    private double HaloRadius(Size size, SpectrumFrame f) =>
        Math.Max(FocusRadius + 14, Math.Min(size.Width, size.Height) * 0.16) * (1 + f.Bass * 0.07 + f.Beat * 0.03);

    /// <summary>
    /// Example: 0.5 becomes round(7.5) = 8 (ties round to even); values outside 0..1 are clamped to
    /// levels 0 or 15.
    /// </summary>
    private static int AlphaLevel(double alpha) => Math.Clamp((int)Math.Round(alpha * (AlphaLevels - 1)), 0, AlphaLevels - 1);

    /// <summary>Cached frozen copy of a brush at one of the quantised alpha levels.</summary>
    private Brush WithAlpha(Brush brush, double alpha)
    {
        var level = AlphaLevel(alpha);
        // Full opacity returns the brush itself without a copy.
        if (level == AlphaLevels - 1) return brush;
        if (!_alphaBrushes.TryGetValue((brush, level), out var cached))
        {
            cached = brush.CloneCurrentValue();
            // The copy's opacity is the brush's own opacity times level/15, so brushes that are
            // already translucent keep their ratio.
            cached.Opacity = brush.Opacity * level / 15.0;
            _alphaBrushes[(brush, level)] = cached = Freeze(cached);
        }
        return cached;
    }

    /// <summary>
    /// Example: slot 19 of 38 maps to band round(19/37·63) = 32; a count of 1 avoids a zero divisor
    /// and maps to band 0.
    /// </summary>
    private static int BandIndex(int i, int count) =>
        Math.Clamp((int)Math.Round(i / (double)Math.Max(1, count - 1) * 63), 0, 63);

    private Pen BarPen(int band)
    {
        // The pen is rebuilt when the band's glow brush was replaced since the pen was made.
        if (!_barPens.TryGetValue(band, out var pen) || !ReferenceEquals(pen.Brush, _barGlowCache[band]))
        {
            pen = Freeze(new Pen(_barGlowCache[band], 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
            _barPens[band] = pen;
        }
        return pen;
    }

    /// <summary>Catmull-Rom curve through the points, optionally closed or filled down to a baseline.</summary>
    private static StreamGeometry SmoothPath(IReadOnlyList<Point> p, bool closed, double? fillTo)
    {
        var geo = new StreamGeometry();
        var n = p.Count;
        // Fewer than two points returns an empty geometry.
        if (n < 2) return geo;
        using (var c = geo.Open())
        {
            var filled = closed || fillTo.HasValue;
            // For a baseline fill, the figure starts on the baseline under the first point and
            // rises with an unstroked edge.
            if (fillTo is { } floor)
            {
                c.BeginFigure(new Point(p[0].X, floor), true, true);
                c.LineTo(p[0], false, false);
            }
            else
            {
                c.BeginFigure(p[0], filled, closed);
            }
            // A closed path adds a segment from the last point back to the first.
            var segments = closed ? n : n - 1;
            for (var i = 0; i < segments; i++)
            {
                var p0 = p[Wrap(i - 1, n, closed)];
                var p1 = p[i % n];
                var p2 = p[Wrap(i + 1, n, closed)];
                var p3 = p[Wrap(i + 2, n, closed)];
                // Catmull-Rom to cubic Bézier: the control points are offset by one sixth of the
                // neighbour difference, so the curve passes through every point.
                var c1 = new Point(p1.X + (p2.X - p0.X) / 6, p1.Y + (p2.Y - p0.Y) / 6);
                var c2 = new Point(p2.X - (p3.X - p1.X) / 6, p2.Y - (p3.Y - p1.Y) / 6);
                c.BezierTo(c1, c2, p2, true, true);
            }
            // The unstroked drop to the baseline; the figure closes back to its start, completing
            // the filled area.
            if (fillTo is { } end) c.LineTo(new Point(p[n - 1].X, end), false, false);
        }
        geo.Freeze();
        return geo;
    }

    /// <summary>
    /// Closed paths wrap indices (for n = 64, -1 becomes 63); open paths clamp them, repeating the
    /// end points.
    /// </summary>
    private static int Wrap(int i, int n, bool closed) => closed ? (i % n + n) % n : Math.Clamp(i, 0, n - 1);

    private static StreamGeometry Polygon(IReadOnlyList<Point> p)
    {
        var geo = new StreamGeometry();
        using (var c = geo.Open())
        {
            // A filled, closed figure with unstroked edges, used only for the wave fills.
            c.BeginFigure(p[0], true, true);
            c.PolyLineTo(p.Skip(1).ToList(), false, false);
        }
        geo.Freeze();
        return geo;
    }

    private static StreamGeometry Polyline(IReadOnlyList<Point> p)
    {
        var geo = new StreamGeometry();
        using (var c = geo.Open())
        {
            // An open, unfilled polyline with stroked segments; it needs at least one point.
            c.BeginFigure(p[0], false, false);
            c.PolyLineTo(p.Skip(1).ToList(), true, true);
        }
        geo.Freeze();
        return geo;
    }

    private static T Freeze<T>(T f) where T : Freezable
    {
        // Freezing makes the object immutable, so one instance can be reused on every frame.
        f.Freeze();
        return f;
    }

    private static Color Lighten(Color c, double t) => Mix(c, Colors.White, t);

    /// <summary>
    /// Each channel is interpolated and cast to byte, truncating toward zero; t is clamped first,
    /// so the result always stays between the two colours.
    /// </summary>
    private static Color Mix(Color a, Color b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        return Color.FromArgb(
            (byte)(a.A + (b.A - a.A) * t),
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    private static class Palettes
    {
        public static readonly Color[] Prism = Hex("#AA3355", "#CC6666", "#EE9944", "#EEDD00", "#99DD55", "#44DD88", "#22CCBB", "#00BBCC", "#0099CC", "#3366BB");
        public static readonly Color[] Aurora = Hex("#00F5D4", "#00BBF9", "#9B5DE5", "#F15BB5");
        public static readonly Color[] Synthwave = Hex("#FF2A6D", "#D300C5", "#7B2FF7", "#05D9E8");
        public static readonly Color[] Ember = Hex("#FFD166", "#FF8C42", "#FF4500", "#B3001B");
        public static readonly Color[] SteelIce = Hex("#E0F2FF", "#7FB3D5", "#4682B4", "#5C7CFA");
        public static readonly Color[] Siri = Hex("#2F7BFF", "#FF4D6D", "#30DC9B", "#B57BFF");

        /// <summary>Linear interpolation along the palette at position t (0..1).</summary>
        public static Color Sample(Color[] p, double t)
        {
            // Example with four colours: t = 0.5 gives pos 1.5, so colours 1 and 2 are mixed half
            // and half. t = 1 gives i = 2 with a mix of 1.0, which is exactly the last colour.
            if (p.Length == 1) return p[0];
            var pos = Math.Clamp(t, 0, 1) * (p.Length - 1);
            var i = Math.Min(p.Length - 2, (int)pos);
            return Mix(p[i], p[i + 1], pos - i);
        }

        private static Color[] Hex(params string[] values) =>
            values.Select(v => (Color)ColorConverter.ConvertFromString(v)).ToArray();
    }

    /// <summary>
    /// The style decides which fields move: Life for halo particles, Z for the warp starfield, and
    /// X/Y for the drifting stars. Color indexes the six star brushes.
    /// </summary>
    private struct StarParticle
    {
        public double X;
        public double Y;
        public double Z;
        public double Speed;
        public double Size;
        public double Alpha;
        public double Angle;
        public double Life;
        public int Color;
    }
}
