/*
 * Draws the four retro hardware styles on top of the shared frame data. UpdateClassicMeters runs
 * once per rendered frame and keeps the state that outlives a frame: held bar peaks, the two
 * damped VU needle positions and the scope's auto-gain. DrawClassic runs in both the glow pass and
 * the surface pass. It first lets EnsureClassicCache rebuild the frozen board drawings and layout
 * rectangles when the size or style has changed, then draws the live layer for the current style.
 * Each Build method sets `_classicInner`, which is the rectangle the matching Render method fills.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using SELVEZO.MediaStudio.Audio;
using SELVEZO.MediaStudio.Models;

namespace SELVEZO.MediaStudio.Controls;

/// <summary>
/// Retro hardware styles (<see cref="IsClassic"/>): the 2000-era spectrum analyzer, the Hi-Fi VFD display,
/// analog VU meters and the phosphor oscilloscope. Each one's static geometry (bevels, tick marks, captions)
/// is built once per size/style into a cached, frozen <see cref="Drawing"/>, so the per-frame path
/// (<see cref="DrawClassic"/>, called from DrawScene for the glow and the surface layer) only redraws the
/// cache and adds the live bars / peaks / needles / trace.
/// </summary>
public partial class AudioVisualizer
{
    /// <summary>
    /// Cell grid of the Classic Spectrum board; each of the 38 columns is mapped onto the 64
    /// analysis bands through BandIndex.
    /// </summary>
    private const int ClassicCols = 38;
    private const int ClassicRows = 16;
    /// <summary>
    /// Dot rows per VFD column; rows 13 to 15 use the hot colour in both the ghost dots and the lit
    /// dots.
    /// </summary>
    private const int VfdRows = 16;
    /// <summary>
    /// One VFD column per centre frequency; VfdBand converts each frequency to the analysis band
    /// whose level it shows.
    /// </summary>
    private static readonly int[] VfdFrequencies = { 32, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };
    /// <summary>
    /// Starts as -1 cast to the enum so the first EnsureClassicCache call does not match the
    /// current style; the null `_classicStatic` check forces that first build as well.
    /// </summary>
    private VisualizerStyle _classicStyle = (VisualizerStyle)(-1);
    private Size _classicSize;
    /// <summary>
    /// `_classicStatic` is drawn beneath the live content and `_classicOverlay` above it; the
    /// overlay is set only by the VU and scope builds and is null for the other two styles.
    /// </summary>
    private Drawing? _classicStatic, _classicOverlay;
    /// <summary>
    /// The rectangle the live bars, dots or trace fill, in control DIPs; each Build method
    /// overwrites it, so it always matches the cached drawing.
    /// </summary>
    private Rect _classicInner;
    private Brush _classicBarBrush = Brushes.Transparent, _classicRowGapBrush = Brushes.Transparent, _classicPeakBrush = Brushes.Gray;
    private Brush _vfdLit = Brushes.Cyan, _vfdHot = Brushes.Orange;
    private Rect[] _vuFaces = Array.Empty<Rect>();
    private Point[] _vuPivots = Array.Empty<Point>();
    private Pen _vuNeedlePen = new(Brushes.Black, 2);
    private double _vuRadius;
    /// <summary>
    /// Needle positions on the 0..1.04 dial scale: index 0 is the RMS needle on the "VU" face,
    /// index 1 the peak needle on the "PEAK" face.
    /// </summary>
    private readonly double[] _vuNeedle = new double[2];
    private Pen _scopePen = new(Brushes.LightGreen, 1.6), _scopeGlowPen = new(Brushes.LightGreen, 4);
    /// <summary>
    /// Pens for the two afterimages: `[0]` (alpha 90) draws `_scopeTrail[1]` and `[1]` (alpha 40)
    /// draws the older `_scopeTrail[2]`.
    /// </summary>
    private readonly Pen[] _scopeTrailPens = new Pen[2];
    private double _scopeGain = 1.0;
    /// <summary>
    /// `[0]` is the newest trace and `[1]`, `[2]` are progressively older ones; entries are null
    /// until enough analysis frames have arrived after a rebuild.
    /// </summary>
    private readonly Geometry?[] _scopeTrail = new Geometry?[3];
    /// <summary>
    /// The last frame that was turned into a trace, compared by reference, so a frame that is shown
    /// twice does not shift the trail twice.
    /// </summary>
    private SpectrumFrame? _scopeFrame;
    /// <summary>
    /// Held peak per band in 0..1, shared by the Classic Spectrum and VFD renderers; `_barPeakHold`
    /// below is the remaining hold time in seconds.
    /// </summary>
    private readonly float[] _barPeaks = new float[BandCount];
    private readonly float[] _barPeakHold = new float[BandCount];

    /// <summary>True for the retro hardware styles — the 2000-era spectrum, VFD, VU meters, scope.</summary>
    public static bool IsClassic(VisualizerStyle style) =>
        style is VisualizerStyle.ClassicSpectrum or VisualizerStyle.HiFiVfd or VisualizerStyle.AnalogVu or VisualizerStyle.PhosphorScope;

    // ===================== per-frame state -- peaks, VU damping, scope gain =====================

    /// <summary>Peak memory + VU needle damping + the oscilloscope's vertical-gain smoothing; Render-thread, like everything here.</summary>
    private void UpdateClassicMeters(double dt, SpectrumFrame f)
    {
        // Peak rule: a level at or above the held peak takes over and restarts a 0.35 s hold;
        // after the hold runs out the peak falls 0.9 per second but never below the live level. At
        // dt = 1/30 that is a drop of 0.03 per frame, so a full-scale peak takes about 1.1 s to
        // fall away after its hold.
        if (StyleMode is VisualizerStyle.ClassicSpectrum or VisualizerStyle.HiFiVfd)
        {
            for (var i = 0; i < BandCount; i++)
            {
                var level = Math.Clamp(f.Levels[i], 0f, 1f);
                if (level >= _barPeaks[i]) { _barPeaks[i] = level; _barPeakHold[i] = 0.35f; }
                else if ((_barPeakHold[i] -= (float)dt) <= 0) _barPeaks[i] = Math.Max(level, _barPeaks[i] - (float)dt * 0.9f);
            }
        }
        // Example for the RMS needle: Rms 0.1 gives 20·log10 = -20 dB, plus 18 is -2 VU dB, and
        // MeterPosition(-2) = 10^(-5/20) ≈ 0.56 of the scale. The 1e-5 floor keeps Log10 finite on
        // silence, which lands at position 0.
        if (StyleMode == VisualizerStyle.AnalogVu)
        {
            // The RMS needle settles in ~100 ms; the peak needle rises in ~12 ms and falls back slowly.
            var rms = MeterPosition(20 * Math.Log10(Math.Max(1e-5, f.Rms)) + 18);
            // The peak needle uses a +6 dB offset instead of +18, so the same reading sits lower
            // on the dial than it would for the RMS needle.
            var pk = MeterPosition(20 * Math.Log10(Math.Max(1e-5, f.PeakLevel)) + 6);
            // Frame-rate independent smoothing: each frame closes the fraction 1 − e^(−dt/τ) of
            // the gap. With dt = 1/30 and τ = 0.1 that is about 28% per frame.
            _vuNeedle[0] += (rms - _vuNeedle[0]) * (1 - Math.Exp(-dt / 0.1));
            // The time constant depends on direction: 12 ms while the target is above the needle
            // and 450 ms while it is below, so peaks jump up and fall back slowly.
            _vuNeedle[1] += (pk - _vuNeedle[1]) * (1 - Math.Exp(-dt / (pk > _vuNeedle[1] ? 0.012 : 0.45)));
        }
        else if (StyleMode == VisualizerStyle.PhosphorScope)
        {
            // Auto-gain: eases the trace height toward a fixed share of the screen, capped at 5×.
            var target = 0.82 / Math.Max(0.06, f.PeakLevel);
            // Example: PeakLevel 0.41 gives a target of 2.0. Near silence the 0.06 floor would
            // give 13.7, and the Min caps that at 5. With τ = 0.6 s the gain drifts rather than
            // pumping on every block.
            _scopeGain += (Math.Min(5.0, target) - _scopeGain) * (1 - Math.Exp(-dt / 0.6));
        }
    }

    /// <summary>Needle position (0..1.04) for a reading in VU dB.</summary>
    private static double MeterPosition(double vuDb) => Math.Clamp(Math.Pow(10, (vuDb - 3) / 20.0), 0, 1.04);

    // ===================== the classic mounting area =====================

    /// <summary>
    /// The band every cached classic board is laid out in, derived from the full drawable: a side
    /// inset, 34% of the height, top edge at 60% (pulled up if it would run off the bottom).
    /// </summary>
    private Rect ClassicBand(Size size)
    {
        // Example at 800×400: pad = 32, top = 240, height = 136; 240 + 136 ≤ 392, so the band is
        // (32, 240, 736, 136). At 300×150 the height floor of 60 makes 90 + 60 exceed 142, so top
        // moves up to 82.
        var pad = Math.Max(18.0, size.Width * 0.04);
        var top = size.Height * 0.60;
        var height = Math.Max(60.0, size.Height * 0.34);
        if (top + height > size.Height - 8) top = Math.Max(4.0, size.Height - 8 - height);
        return new Rect(pad, top, Math.Max(40, size.Width - 2 * pad), height);
    }

    /// <summary>
    /// Called once with glow = true and once with glow = false per repaint. The VFD and scope draw
    /// in both passes; the spectrum and VU draw only in the surface pass, and UsesGlow collapses
    /// the glow layer for those two styles anyway.
    /// </summary>
    private void DrawClassic(DrawingContext dc, Size size, SpectrumFrame f, bool glow)
    {
        // Must run before the switch: the Render methods dereference `_classicStatic` and
        // `_classicOverlay` with `!` and read the layout fields the builds set.
        EnsureClassicCache(size);
        switch (StyleMode)
        {
            case VisualizerStyle.ClassicSpectrum: if (!glow) RenderClassicSpectrum(dc, f); break;
            case VisualizerStyle.HiFiVfd: RenderVfd(dc, f, glow); break;
            case VisualizerStyle.AnalogVu: if (!glow) RenderVu(dc); break;
            case VisualizerStyle.PhosphorScope: RenderScope(dc, f, glow); break;
        }
    }

    // -------------------- Classic Spectrum (2000): 38×16 cells, LED-VU gradient & faint row gaps --------------------

    private void RenderClassicSpectrum(DrawingContext dc, SpectrumFrame f)
    {
        dc.DrawDrawing(_classicStatic!);
        var r = _classicInner;
        // Column pitch `cs` comes from the snapped board width, so it is a whole number of DIPs
        // that matches the dot-grid and row-gap tiles.
        var cs = r.Width / ClassicCols;
        var cellH = r.Height / ClassicRows;
        // The gap between columns is 24% of the pitch with a 1 DIP minimum. For example, cs = 11
        // gives a gap of 2.64 and a lit width of 8.36; cs = 3 gives a gap of 1 and a lit width of
        // 2.
        var litWidth = Math.Max(1.0, cs - Math.Max(1.0, cs * 0.24));
        for (var i = 0; i < ClassicCols; i++)
        {
            // Spreads the 38 columns across the 64 bands; column 19 reads band round(19/37·63) =
            // 32.
            var band = BandIndex(i, ClassicCols);
            var x = r.X + i * cs;
            // Whole cells only: a level of 0.5 lights round(8.0) = 8 of the 16 rows.
            var lit = (int)Math.Round(Math.Clamp(f.Levels[band], 0f, 1f) * ClassicRows);
            // The bar brush is an absolute gradient tied to the board's own height, so every cell
            // shows its row's fixed colour whatever the bar height.
            if (lit > 0) dc.DrawRectangle(_classicBarBrush, null, new Rect(x, r.Bottom - lit * cellH, litWidth, lit * cellH));
            var peakRow = (int)Math.Round(_barPeaks[band] * ClassicRows);
            // The peak cap is 42% of a cell tall (at least 1 DIP) and sits at the top of the held
            // peak row; a peak that rounds to row 0 is not drawn.
            if (peakRow > 0) dc.DrawRectangle(_classicPeakBrush, null, new Rect(x, r.Bottom - peakRow * cellH, litWidth, Math.Max(1.0, cellH * 0.42)));
        }
        // Drawn last so the dark row lines cut across the lit bars as well as the empty well.
        dc.DrawRectangle(_classicRowGapBrush, null, r);
    }

    // -------------------- Hi-Fi VFD display: one dot column per octave and a falling peak dot --------------------

    private void RenderVfd(DrawingContext dc, SpectrumFrame f, bool glow)
    {
        // The board and its unlit ghost dots are skipped in the glow pass, so only lit dots are
        // blurred.
        if (!glow) dc.DrawDrawing(_classicStatic!);
        var screen = _classicInner;
        var n = VfdFrequencies.Length;
        var cellW = screen.Width / n;
        var cellH = screen.Height / VfdRows;
        var w = cellW * 0.6;
        var h = Math.Max(1.5, cellH * 0.62);
        for (var i = 0; i < n; i++)
        {
            // Example: 1000 Hz maps to round(ln(33.3)/ln(533.3)·63) = 35; 32 Hz maps to band 1 and
            // 16000 Hz to band 63.
            var band = VfdBand(VfdFrequencies[i]);
            // The column level is the mean of the band and its two neighbours, with clamped
            // indices at both ends. It is converted to a whole number of lit rows, so a mean of
            // 0.5 lights 8 rows.
            var levelRows = (int)Math.Round(Math.Clamp((f.Levels[Math.Max(0, band - 1)] + f.Levels[band] + f.Levels[Math.Min(BandCount - 1, band + 1)]) / 3f, 0f, 1f) * VfdRows);
            // The highest held peak among the same three bands, turned into a zero-based row
            // index. A peak of 0.5 becomes row 7, the top lit row; a zero peak gives -1, which
            // matches no row and draws no peak dot.
            var peakRow = Math.Clamp((int)Math.Round(Math.Max(_barPeaks[band], Math.Max(_barPeaks[Math.Max(0, band - 1)], _barPeaks[Math.Min(BandCount - 1, band + 1)])) * VfdRows) - 1, -1, VfdRows - 1);
            var x = screen.X + i * cellW + (cellW - w) / 2.0;
            for (var row = 0; row < VfdRows; row++)
            {
                // Only lit rows and the single peak dot are drawn; the unlit positions show the
                // ghost dots from the cached board.
                if (row >= levelRows && row != peakRow) continue;
                // Same x, y, w and h formulas as the ghost dots in BuildVfd, so each lit dot
                // covers its ghost exactly.
                var cell = new Rect(x, screen.Bottom - (row + 1) * cellH + (cellH - h) / 2.0, w, h);
                dc.DrawRectangle(row >= 13 ? _vfdHot : _vfdLit, null, cell);
            }
        }
    }

    /// <summary>Frequency → log-band index over the analysed 30 Hz–16 kHz range.</summary>
    private static int VfdBand(int hz) =>
        Math.Clamp((int)Math.Round(Math.Log(hz / 30.0) / Math.Log(16000.0 / 30.0) * (BandCount - 1)), 0, BandCount - 1);

    // -------------------- Analog VU meters: two faceplates, needles clipped to the dial, specular highlight on top --------------------

    private void RenderVu(DrawingContext dc)
    {
        dc.DrawDrawing(_classicStatic!);
        for (var i = 0; i < _vuFaces.Length; i++)
        {
            var rect = _vuFaces[i];
            // Position 0 is −47° and position 1 is +47° from vertical; the 1.04 ceiling swings the
            // needle to about 51°.
            var angle = (-47 + 94 * _vuNeedle[i]) * Math.PI / 180.0;
            var pivot = _vuPivots[i];
            // The needle reaches 3% past the pivot radius; the rounded face clip cuts off whatever
            // falls outside the dial.
            var tip = new Point(pivot.X + Math.Sin(angle) * _vuRadius * 1.03, pivot.Y - Math.Cos(angle) * _vuRadius * 1.03);
            dc.PushClip(new RectangleGeometry(rect, 6, 6));      // the needle stays inside the dial
            dc.DrawLine(_vuNeedlePen, pivot, tip);
            dc.Pop();
        }
        dc.DrawDrawing(_classicOverlay!);   // specular highlight above the needles
    }

    // -------------------- Phosphor oscilloscope: the current trace over two fading afterimages --------------------

    private void RenderScope(DrawingContext dc, SpectrumFrame f, bool glow)
    {
        var r = _classicInner;
        if (!ReferenceEquals(f, _scopeFrame))   // one new trace per analysis block, not per display frame
        {
            _scopeFrame = f;
            // Shifts the trail by one before building the new trace; the oldest geometry is
            // dropped.
            _scopeTrail[2] = _scopeTrail[1]; _scopeTrail[1] = _scopeTrail[0];
            _scopeTrail[0] = ScopeGeometry(f.Wave, r);
        }
        // The board goes underneath only in the surface pass; the glow pass blurs just the newest
        // trace.
        if (!glow) dc.DrawDrawing(_classicStatic!);
        // Keeps the thick pens and the trail strokes inside the screen window.
        dc.PushClip(new RectangleGeometry(r));
        if (glow)
        {
            if (_scopeTrail[0] is { } cur) dc.DrawGeometry(null, _scopeGlowPen, cur);
        }
        else
        {
            // Oldest first, so the brighter, newer afterimage lies over the fainter one.
            for (var i = 2; i >= 1; i--) if (_scopeTrail[i] is { } old) dc.DrawGeometry(null, _scopeTrailPens[i - 1], old);
            if (_scopeTrail[0] is { } cur) dc.DrawGeometry(null, _scopePen, cur);
        }
        dc.Pop();
        // Scan lines and vignette go above the trace so they darken it too.
        if (!glow) dc.DrawDrawing(_classicOverlay!);
    }

    /// <summary>One full-width pass over every sample of the analysis block.</summary>
    private Geometry? ScopeGeometry(float[] wave, Rect r)
    {
        // The x step divides by wave.Length − 1, so at least two samples are needed; otherwise no
        // trace is stored for this frame.
        if (wave.Length < 2) return null;
        var midY = r.Y + r.Height / 2;
        // A sample is clamped to ±1.05 after gain, so the furthest the trace can reach is 1.05 ×
        // 0.46 ≈ 48% of the height from the centre line, just inside the screen.
        var amp = r.Height * 0.46;
        var geo = new StreamGeometry();
        using (var c = geo.Open())
        {
            for (var i = 0; i < wave.Length; i++)
            {
                // The first sample sits on the left edge and the last on the right edge, so block
                // length changes only the density of points.
                var p = new Point(r.X + r.Width * i / (wave.Length - 1), midY - Math.Clamp(wave[i] * _scopeGain, -1.05, 1.05) * amp);
                // Open, unfilled figure; only the LineTo segments are stroked.
                if (i == 0) c.BeginFigure(p, false, false); else c.LineTo(p, true, true);
            }
        }
        // Frozen once here; the trail keeps this geometry and redraws it for up to three analysis
        // blocks.
        geo.Freeze();
        return geo;
    }

    // -------------------- cache construction: rebuild all statics when the size or StyleMode change (never per frame) --------------------

    private void EnsureClassicCache(Size size)
    {
        // Normal per-frame path: nothing is rebuilt unless the size or style changed.
        if (size == _classicSize && StyleMode == _classicStyle && _classicStatic is not null) return;
        _classicSize = size;
        _classicStyle = StyleMode;
        // Old traces belong to the previous screen rectangle, so they are discarded. Clearing
        // `_scopeFrame` makes the next RenderScope build a trace even if the frame is unchanged.
        _scopeTrail[0] = _scopeTrail[1] = _scopeTrail[2] = null;
        _scopeFrame = null;
        var band = ClassicBand(size);
        switch (StyleMode)
        {
            case VisualizerStyle.ClassicSpectrum: BuildClassicSpectrum(band); break;
            case VisualizerStyle.HiFiVfd: BuildVfd(band); break;
            case VisualizerStyle.AnalogVu: BuildVu(band); break;
            // Only classic styles reach this method, so the default branch builds the
            // oscilloscope.
            default: BuildScope(band); break;
        }
    }

    /// <summary>
    /// Device scale for FormattedText, so captions are laid out for the monitor's DPI.
    /// </summary>
    private double Dip => VisualTreeHelper.GetDpi(this).PixelsPerDip;

    /// <summary>
    /// Builds one caption with invariant culture and left-to-right flow; callers choose the size,
    /// brush, weight and optionally the font family.
    /// </summary>
    private FormattedText Text(string s, double size, Brush brush, FontWeight weight, string family = "Segoe UI") =>
        new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(family), FontStyles.Normal, weight, FontStretches.Normal), size, brush, Dip);

    /// <summary>
    /// Frozen solid brush from RGBA components; alpha defaults to opaque.
    /// </summary>
    private static Brush Solid(byte r, byte g, byte b, byte a = 255) =>
        Freeze(new SolidColorBrush(Color.FromArgb(a, r, g, b)));

    private void BuildClassicSpectrum(Rect band)
    {
        // ===== Board geometry: 38 cells across (ClassicCols), 16 rows up (ClassicRows) =====
        var cellH = Math.Max(3, Math.Floor(band.Height * 0.82 / ClassicRows));
        // Example for a 136-DIP band: cellH = floor(136·0.82/16) = 6 and h = 96. drawW = min(722,
        // 441.6) = 441.6, so cs = floor(11.6) = 11 and drawW becomes 418.
        var h = cellH * ClassicRows;
        var drawW = Math.Min(band.Width - 14, h * 4.6);
        var cs = Math.Floor(drawW / ClassicCols);
        // Snapping to whole columns keeps the tiled brushes aligned with the cells.
        drawW = cs * ClassicCols;
        // Centred horizontally, and its bottom is 7 DIPs above the band bottom so the 7-DIP bevel
        // fits inside the band. In the 800×400 example, r = (191, 273, 418, 96).
        var r = new Rect(band.X + (band.Width - drawW) / 2, band.Bottom - h - 7, drawW, h);
        _classicInner = r;

        // LED-VU palette: green → yellow → orange → red, one hard step per row.
        var palette = new[]
        {
            Color.FromRgb(24, 132, 8), Color.FromRgb(41, 148, 0), Color.FromRgb(49, 156, 8),
            Color.FromRgb(57, 181, 16), Color.FromRgb(50, 190, 16), Color.FromRgb(41, 206, 16),
            Color.FromRgb(148, 222, 33), Color.FromRgb(189, 222, 41), Color.FromRgb(214, 181, 33),
            Color.FromRgb(222, 165, 24), Color.FromRgb(198, 123, 8), Color.FromRgb(214, 115, 0),
            Color.FromRgb(214, 102, 0), Color.FromRgb(214, 90, 0), Color.FromRgb(206, 41, 16),
            Color.FromRgb(239, 49, 16),
        };
        // Absolute mapping from the board's bottom to its top in control coordinates, so the
        // colours stay locked to rows rather than stretching over each bar.
        var barGradient = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(0, r.Bottom), EndPoint = new Point(0, r.Top) };
        for (var i = 0; i < palette.Length; i++)
        {
            // Each colour gets a stop at the start and just below the end of its 1/16 slice. With
            // 16 colours and 16 rows, each row is one flat colour with a hard edge.
            barGradient.GradientStops.Add(new GradientStop(palette[i], i / (double)palette.Length));
            barGradient.GradientStops.Add(new GradientStop(palette[i], (i + 1) / (double)palette.Length - 0.0001));
        }
        _classicBarBrush = Freeze(barGradient);
        // Flat grey for the held peak caps.
        _classicPeakBrush = Solid(150, 150, 150);

        // A thin dark line at the bottom of every cell, tiled over the board and drawn above the bars.
        var rowGaps = new DrawingBrush(new GeometryDrawing(Solid(0, 0, 0, 150), null,
            new RectangleGeometry(new Rect(0, 0, cs, Math.Max(1, cellH * 0.14))))) { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(r.X, r.Y, cs, cellH), ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, cs, cellH) };
        // The tile viewport starts at the board's corner and is exactly one cell, so the 14%-high
        // dark strip repeats on the same edge of every cell.
        _classicRowGapBrush = Freeze(rowGaps);
        // A 1.2-DIP dot at the corner of each tile, with tiles one column wide and two rows tall;
        // this is the faint grid shown in the empty well.
        var cellLines = new DrawingBrush(new GeometryDrawing(Solid(30, 41, 52), null,
            new RectangleGeometry(new Rect(0, 0, 1.2, 1.2)))) { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(r.X, r.Y, cs, cellH * 2), ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, cs, cellH * 2) };
        var cellLineBrush = Freeze(cellLines);

        // Static: gun-metal bevel → bezel → black well → dot grid.
        var staticVisual = new DrawingGroup();
        using (var dc = staticVisual.Open())
        {
            // The outer bevel extends 7 DIPs around the board: a light top and left edge, and a
            // dark bottom and right edge.
            var bevel = Rect.Inflate(r, 7, 7);
            dc.DrawRoundedRectangle(Freeze(new LinearGradientBrush(Color.FromRgb(64, 68, 78), Color.FromRgb(34, 37, 43), 90)), null, bevel, 3.0, 3.0);
            dc.DrawLine(Freeze(new Pen(Solid(120, 126, 138), 1)), bevel.TopLeft, bevel.TopRight);
            dc.DrawLine(Freeze(new Pen(Solid(120, 126, 138), 1)), bevel.TopLeft, bevel.BottomLeft);
            dc.DrawLine(Freeze(new Pen(Solid(12, 13, 16), 1)), bevel.BottomLeft, bevel.BottomRight);
            dc.DrawLine(Freeze(new Pen(Solid(12, 13, 16), 1)), bevel.TopRight, bevel.BottomRight);
            // A black bezel 2 DIPs around the board with its own edge lines; the dot grid is laid
            // on top of it.
            var bezel = Rect.Inflate(r, 2, 2);
            dc.DrawRectangle(Brushes.Black, null, bezel);
            dc.DrawLine(Freeze(new Pen(Solid(0, 0, 0), 1)), bezel.TopLeft, bezel.TopRight);
            dc.DrawLine(Freeze(new Pen(Solid(92, 97, 108), 1)), bezel.BottomLeft, bezel.BottomRight);
            dc.DrawLine(Freeze(new Pen(Solid(92, 97, 108), 1)), bezel.TopRight, bezel.BottomRight);
            dc.DrawRectangle(cellLineBrush, null, r);
        }
        // Frozen, so the whole group is replayed each frame by DrawDrawing without rebuilding.
        Freeze(staticVisual);
        _classicStatic = staticVisual;
        // This style has no overlay; clearing it drops any overlay left by a previous VU or scope
        // build.
        _classicOverlay = null;
    }

    private void BuildVfd(Rect band)
    {
        // ===== Board geometry: a dark panel with room for the title above, frequency captions below and the dB scale on the left =====
        var r = band;
        // Left margin for the dB labels, at least 30 DIPs; the fixed top and bottom margins hold
        // the title and the frequency captions.
        var left = Math.Max(30.0, band.Width * 0.045);
        const double bottom = 22;
        const double top = 24;
        const double right = 18;
        // Example with band (32, 240, 736, 136): left = 33.1, so the screen is (65.1, 264, 684.9,
        // 90). Both sides have a 20-DIP floor for tiny sizes.
        var screen = new Rect(r.X + left, r.Y + top, Math.Max(20, r.Width - left - right), Math.Max(20, r.Height - top - bottom));
        _classicInner = screen;

        var phosphor = Color.FromRgb(112, 242, 228);
        var hot = Color.FromRgb(255, 142, 92);
        _vfdLit = Freeze(new SolidColorBrush(phosphor));
        _vfdHot = Freeze(new SolidColorBrush(hot));
        // Alpha-20 copies of the lit colours draw the unlit dot grid; the caption colour uses
        // alpha 150.
        Brush litGhost = Solid(phosphor.R, phosphor.G, phosphor.B, 20);
        Brush hotGhost = Solid(hot.R, hot.G, hot.B, 20);
        Brush caption = Solid(phosphor.R, phosphor.G, phosphor.B, 150);

        var staticVisual = new DrawingGroup();
        using (var dc = staticVisual.Open())
        {
            dc.DrawRoundedRectangle(Freeze(new LinearGradientBrush(Color.FromRgb(22, 27, 32), Color.FromRgb(7, 9, 11), 90)), Freeze(new Pen(Solid(48, 56, 64), 1.2)), r, 12, 12);
            dc.DrawLine(Freeze(new Pen(Solid(255, 255, 255, 22), 1)), new Point(r.X + 14, r.Y + 1.5), new Point(r.Right - 14, r.Y + 1.5));
            dc.DrawText(Text("S P E C T R U M   A N A L Y Z E R", 10, caption, FontWeights.SemiBold), new Point(screen.X, r.Y + 7));

            // ===== Unlit dot columns, one per octave, with the frequency caption under each =====
            var columns = VfdFrequencies.Length;
            var cellW = screen.Width / columns;
            var cellH = screen.Height / VfdRows;
            var dotWidth = cellW * 0.6;
            var dotHeight = Math.Max(1.5, cellH * 0.62);

            for (var fi = 0; fi < columns; fi++)
            {
                var cellX = screen.X + fi * cellW + (cellW - dotWidth) / 2;
                // The ghost dot grid is painted once into the cache; RenderVfd draws lit dots over
                // it each frame.
                for (var row = 0; row < VfdRows; row++)
                    dc.DrawRectangle(row >= 13 ? hotGhost : litGhost, null, new Rect(cellX, screen.Bottom - (row + 1) * cellH + (cellH - dotHeight) / 2, dotWidth, dotHeight));

                var hz = VfdFrequencies[fi];
                // Integer division gives "1K" … "16K" for values from 1000 up; lower values print
                // as plain numbers.
                var lab = Text(hz >= 1000 ? $"{hz / 1000}K" : hz.ToString(CultureInfo.InvariantCulture), 10, caption, FontWeights.Normal);
                dc.DrawText(lab, new Point(screen.X + fi * cellW + (cellW - lab.Width) / 2, screen.Bottom + 5));
            }

            // The dB scale on the left edge.
            for (var i = 0; i <= 3; i++)
            {
                // Four labels at 0, 1/3, 2/3 and the full height of the screen, reading 0, -10,
                // -20, -30 from top to bottom.
                var y = screen.Y + screen.Height * i / 3.0;
                var t = Text(i == 0 ? "0" : $"-{i * 10}", 9, caption, FontWeights.Normal);
                dc.DrawText(t, new Point(screen.X - 8 - t.Width, y - t.Height / 2));
            }
            var db = Text("dB", 9, caption, FontWeights.SemiBold);
            // The unit caption sits under the scale, on the same line as the frequency captions.
            dc.DrawText(db, new Point(screen.X - 8 - db.Width, screen.Bottom + 5));
        }
        Freeze(staticVisual);
        _classicStatic = staticVisual;
        _classicOverlay = null;
    }

    private void BuildVu(Rect band)
    {
        // ===== Two faceplates side by side, each with a warm back-lit dial =====
        var half = Math.Min((band.Width - 26) / 2, band.Height * 1.85);
        var faceH = Math.Min(band.Height, half / 1.7);
        // Recomputed from faceH, so every frame keeps a 1.7:1 aspect even when the height was the
        // limit.
        half = faceH * 1.7;
        var x = band.X + (band.Width - (2 * half + 26)) / 2;
        var y = band.Bottom - faceH;
        Rect[] full = { new(x, y, half, faceH), new(x + half + 26, y, half, faceH) };
        // Dials sit 7 DIPs inside their cast frames; RenderVu clips the needles to these
        // rectangles.
        _vuFaces = full.Select(b => Rect.Inflate(b, -7, -7)).ToArray();
        // Both faces are the same size, so one radius serves both needles and both scales.
        _vuRadius = _vuFaces[0].Height * 0.92;
        // The pivot sits below the dial's bottom edge (22% of its height), so the needle hub lies
        // outside the clip and only the blade crosses the dial.
        _vuPivots = _vuFaces.Select(f => new Point(f.X + f.Width / 2, f.Bottom + f.Height * 0.22)).ToArray();
        _vuNeedlePen = Freeze(new Pen(Solid(28, 24, 20), Math.Max(1.6, faceH / 70)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Triangle });

        Brush dark = Solid(36, 30, 24);
        Brush red = Solid(196, 46, 34);
        var frame = Freeze(new LinearGradientBrush(Color.FromRgb(46, 42, 38), Color.FromRgb(18, 16, 14), 90));
        var faceGradient = Freeze(new RadialGradientBrush(Color.FromRgb(255, 244, 214), Color.FromRgb(231, 199, 128)) { Center = new Point(0.5, 1.05), GradientOrigin = new Point(0.5, 1.05), RadiusX = 0.95, RadiusY = 1.25 });
        // The scale arc radius as a fraction of the needle radius.
        const double dot = 0.86;
        // VU dB values for the ticks; MeterPosition turns each into the same 0..1.04 position the
        // needles use.
        double[] labels = { -20, -10, -7, -5, -3, -2, -1, 0, 1, 2, 3 };
        var captions = new[] { "VU", "PEAK" };

        var faceplates = new DrawingGroup();
        using (var dc = faceplates.Open())
        {
        for (var i = 0; i < 2; i++)
        {
            var frameRect = full[i];
            var face = _vuFaces[i];
            var pivot = _vuPivots[i];
            // Uses the same angle formula as the needle tip in RenderVu, so ticks and needles
            // agree on every reading.
            Point Arm(double pos, double rad) => new(pivot.X + Math.Sin((-47 + 94 * pos) * Math.PI / 180) * rad, pivot.Y - Math.Cos((-47 + 94 * pos) * Math.PI / 180) * rad);
            dc.DrawRoundedRectangle(frame, Freeze(new Pen(Solid(70, 64, 58), 1)), frameRect, 10, 10);                       // the cast frame + hairline edge
            dc.DrawRoundedRectangle(faceGradient, Freeze(new Pen(Solid(110, 92, 60), 1)), face, 6, 6);                          // warm back-lit dial

            // Scale: a dark arc from -20 to 0, a heavier red arc from 0 to +3, ticks and numbers along it.
            var r1 = _vuRadius * dot;
            // The dark arc runs from MeterPosition(-20) ≈ 0.07 to MeterPosition(0) ≈ 0.71; the red
            // arc runs on to MeterPosition(3) = 1.0, 2 DIPs further out and thicker.
            dc.DrawGeometry(null, Freeze(new Pen(dark, 1.3)), Arc(Arm(MeterPosition(-20), r1), Arm(MeterPosition(0), r1), r1));
            dc.DrawGeometry(null, Freeze(new Pen(red, Math.Max(3, faceH / 40))), Arc(Arm(MeterPosition(0), r1 + 2), Arm(MeterPosition(3), r1 + 2), r1 + 2));
            var fs = Math.Max(8, faceH / 15);
            foreach (var lab in labels)
            {
                var p = MeterPosition(lab);
                // Major ticks are 9 DIPs long and 1.6 thick; minor ticks are 5 long and 1.1 thick.
                // Positive values are red.
                var major = lab is -20 or -10 or -7 or -5 or -3 or 0 or 3;
                dc.DrawLine(Freeze(new Pen(lab > 0 ? red : dark, major ? 1.6 : 1.1)), Arm(p, r1), Arm(p, r1 + (major ? 9 : 5)));
                if (!major && lab is not (-2 or -1 or 1 or 2)) continue;
                // Numbers are shown without sign; the − and + drawn below mark the two sides of
                // the scale.
                var t = Text(Math.Abs(lab).ToString(CultureInfo.InvariantCulture), fs, lab > 0 ? red : dark, FontWeights.SemiBold);
                var c = Arm(p, r1 + 11 + fs * 0.7);
                dc.DrawText(t, new Point(c.X - t.Width / 2, c.Y - t.Height / 2));
            }
            var neg = Text("−", fs * 1.2, dark, FontWeights.SemiBold);
            // The minus sits just before the scale start (-0.02) and the plus just past its end
            // (1.02), inside the arc.
            var pl = Arm(-0.02, r1 - fs * 1.1);
            dc.DrawText(neg, new Point(pl.X - neg.Width / 2, pl.Y - neg.Height / 2));
            var pos = Text("+", fs * 1.2, red, FontWeights.SemiBold);
            var pr = Arm(1.02, r1 - fs * 1.1);
            dc.DrawText(pos, new Point(pr.X - pos.Width / 2, pr.Y - pos.Height / 2));

            // "VU" labels face 0, which shows the RMS needle; "PEAK" labels face 1, which shows
            // the peak needle.
            var label = Text(captions[i], Math.Max(11, faceH / 7.5), dark, FontWeights.Bold, "Georgia");
            dc.DrawText(label, new Point(face.X + (face.Width - label.Width) / 2, face.Y + face.Height * 0.56));
        }
        }
        Freeze(faceplates);
        // The VU overlay is built next, so `_classicOverlay` is set for this style as well.
        _classicStatic = faceplates;

        // Drawn above the needles: the pivot cover and a soft highlight across the top of each dial.
        var specular = new DrawingGroup();
        using (var dc = specular.Open())
        {
            for (var i = 0; i < 2; i++)
            {
                var rect = _vuFaces[i];
                var centreR = rect.Height * 0.1;
                dc.PushClip(new RectangleGeometry(rect, 6, 6));
                // Dark pivot cover near the bottom centre, clipped to the dial; it is part of the
                // overlay, so it hides the needle root.
                dc.DrawEllipse(Solid(30, 27, 24), null, new Point(rect.X + rect.Width / 2, rect.Bottom + centreR * 0.25), centreR * 1.4, centreR);
                // White fading to clear over the top 32% of the dial, drawn after the needles to
                // look like glass.
                dc.DrawRectangle(Freeze(new LinearGradientBrush(Color.FromArgb(70, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90)), null, new Rect(rect.X, rect.Y, rect.Width, rect.Height * 0.32));
                dc.Pop();
            }
        }
        Freeze(specular);
        _classicOverlay = specular;
    }

    private static Geometry Arc(Point from, Point to, double radius)
    {
        var geo = new StreamGeometry();
        using (var c = geo.Open())
        {
            c.BeginFigure(from, false, false);
            // Small-arc, clockwise sweep. The dial spans only 94°, so the small arc is the one
            // that follows the scale.
            c.ArcTo(to, new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, true);
        }
        geo.Freeze();
        return geo;
    }

    private void BuildScope(Rect band)
    {
        // ===== Board geometry: a wide screen window inset 10 px inside its bezel =====
        var s = band.Height;
        // The scope frame is at most 3.4 times as wide as it is tall, and it fills the band's
        // height.
        var width = Math.Min(band.Width, s * 3.4);
        var r = new Rect(band.X + (band.Width - width) / 2, band.Y, width, s);
        // The screen sits 10 DIPs inside the frame; it is both the trace rectangle and the clip.
        var box = Rect.Inflate(r, -10, -10);
        _classicInner = box;

        var phosphor = Color.FromRgb(70, 255, 130);
        // Round joins keep sharp sample-to-sample turns in the trace from spiking.
        _scopePen = Freeze(new Pen(Solid(170, 255, 196), 1.6) { LineJoin = PenLineJoin.Round });
        _scopeGlowPen = Freeze(new Pen(Freeze(new SolidColorBrush(phosphor)), 4.5) { LineJoin = PenLineJoin.Round });
        // The two afterimage pens share the trace width and fade from alpha 90 to alpha 40.
        _scopeTrailPens[0] = Freeze(new Pen(Solid(phosphor.R, phosphor.G, phosphor.B, 90), 1.6) { LineJoin = PenLineJoin.Round });
        _scopeTrailPens[1] = Freeze(new Pen(Solid(phosphor.R, phosphor.G, phosphor.B, 40), 1.6) { LineJoin = PenLineJoin.Round });

        // ===== Static: bezel, screen glow, the 10×8 graticule with fine tick marks on the centre axes and a CH1 caption =====
        var staticVisual = new DrawingGroup();
        using (var dc = staticVisual.Open())
        {
            dc.DrawRoundedRectangle(Freeze(new LinearGradientBrush(Color.FromRgb(40, 44, 40), Color.FromRgb(16, 18, 16), 90)), Freeze(new Pen(Solid(64, 70, 64), 1)), r, 14, 14);
            dc.DrawRoundedRectangle(Freeze(new RadialGradientBrush(Color.FromRgb(8, 34, 18), Color.FromRgb(2, 10, 5)) { RadiusX = 0.7, RadiusY = 0.8 }), null, box, 8, 8);
            var minor = Freeze(new Pen(Solid(46, 139, 87, 60), 1));
            var major = Freeze(new Pen(Solid(46, 139, 87, 110), 1));
            // A 10 × 8 graticule; the centre lines (i == 5 vertically, i == 4 horizontally) use
            // the brighter pen.
            for (var i = 1; i < 10; i++) dc.DrawLine(i == 5 ? major : minor, new Point(box.X + box.Width * i / 10, box.Y), new Point(box.X + box.Width * i / 10, box.Bottom));
            for (var i = 1; i < 8; i++)  dc.DrawLine(i == 4 ? major : minor, new Point(box.X, box.Y + box.Height * i / 8), new Point(box.Right, box.Y + box.Height * i / 8));
            // Fine ticks on the centre axes: 50 across and 40 down, which is five per major
            // division.
            for (var i = 1; i < 50; i++) { double x = box.X + box.Width * i / 50; double y = box.Y + box.Height / 2; dc.DrawLine(major, new Point(x, y - 2.5), new Point(x, y + 2.5)); }
            for (var i = 1; i < 40; i++) { double y = box.Y + box.Height * i / 40; double x = box.X + box.Width / 2; dc.DrawLine(major, new Point(x - 2.5, y), new Point(x + 2.5, y)); }
            dc.DrawText(Text("CH1", 9, Solid(phosphor.R, phosphor.G, phosphor.B, 150), FontWeights.SemiBold, "Consolas"), new Point(box.X + 6, box.Y + 4));
        }
        Freeze(staticVisual);
        _classicStatic = staticVisual;

        // Overlay above the trace: dark scan lines every 3 px and a vignette.
        var stripe = new DrawingBrush(new GeometryDrawing(Solid(0, 0, 0, 70), null, new RectangleGeometry(new Rect(0, 0, 4, 1)))) { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, box.Y, 4, 3), ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, 4, 3) };
        // A 1-DIP dark stripe in every 3-DIP tile, with the tile origin on the screen's top edge,
        // so the lines start at the top of the screen.
        var stripes = Freeze(stripe);
        var overlay = new DrawingGroup();
        using (var dc = overlay.Open())
        {
            dc.DrawRoundedRectangle(stripes, null, box, 8, 8);
            // A radial darkening toward the corners, at alpha 120 at the edge.
            dc.DrawRoundedRectangle(Freeze(new RadialGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(120, 0, 0, 0)) { RadiusX = 0.62, RadiusY = 0.7 }), null, box, 8, 8);
        }
        Freeze(overlay);
        _classicOverlay = overlay;
    }
}
