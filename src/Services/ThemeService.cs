/*
 * Turns a theme id, an optional custom accent and a light or dark mode into the app's brush
 * resources. The id is looked up case-insensitively, and an unknown id falls back to "orange". For
 * "custom", the accent shades are rebuilt from the supplied color. Dark mode then swaps the
 * neutral colors for fixed dark ones and rebuilds the accent shades against the dark surface. Each
 * color is written as a SolidColorBrush into the given ResourceDictionary, along with two frozen
 * gradients and an IsDarkTheme flag, and every open window's title bar is then switched through
 * DWM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using WpfApplication = System.Windows.Application;

namespace SELVEZO.MediaStudio.Services;

/// <summary>
/// A named theme keeps every color the app uses driven from one place.
/// For "custom", a supplied custom accent hex derives every accent-derived key
/// from that one color.
/// </summary>
public sealed record ThemeDefinition(
    string Id, string Bg, string Surface, string Surface2, string Border,
    string Accent, string AccentHover, string AccentPressed, string AccentSoft,
    string Selected, string Text, string Muted, string Video,
    string SeekRange, string CutMarker, string[] Visualizer);

public static class ThemeModes
{
    public const string Dark = "Dark";
    public const string Light = "Light";
    /// <summary>
    /// Null, empty or any text other than "Light" (in any casing) becomes Dark.
    /// </summary>
    public static string Normalize(string? mode) =>
        string.Equals(mode, Light, StringComparison.OrdinalIgnoreCase) ? Light : Dark;
}

public sealed class ThemeService
{
    /// <summary>
    /// Arguments to T follow the record's order: bg, surface, surface2, border, accent, hover,
    /// pressed, soft, selected, text, muted, video, seek range, cut marker, then the visualizer
    /// colors. ApplyTheme reads visualizer indexes 0 through 4, so each definition needs at least
    /// five.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ThemeDefinition> Themes =
        new Dictionary<string, ThemeDefinition>(StringComparer.OrdinalIgnoreCase)
        {
            ["cream"]    = T("cream","#FBF8F1","#FFFFFF","#F4EFE5","#E5DBCC","#B76E38","#C67B42","#935629","#F5E3D0","#F1DCC6","#2E2925","#7A7068","#111619","#E6A86A","#D17B3F", "#FFBD75","#F38A5A","#F5D06F","#86D8C7","#B89AF4"),
            ["mint"]     = T("mint","#F2FBF7","#FFFFFF","#E7F5EF","#CEE8DD","#2A9D78","#3DB38C","#227C60","#D9F4E8","#CBEFDF","#203730","#6D857C","#0C1713","#55C89A","#2A9D78", "#39C99A","#68DDAD","#8FE7C4","#82B6FF","#C193F2"),
            ["sky"]      = T("sky","#F2F9FF","#FFFFFF","#E8F4FF","#D2E7F7","#348CCB","#4BA0DB","#2872A7","#D9EDFA","#CBE6F8","#20313E","#6D8393","#0B151C","#5FAFE5","#348CCB", "#4AA4E3","#69C6F0","#91DAF4","#83A5FF","#C097F0"),
            ["lavender"] = T("lavender","#F8F5FF","#FFFFFF","#F0EAFF","#E0D5F7","#8365D4","#987AE0","#6B50B0","#EAE2FF","#DFD3FF","#302843","#7D738D","#120E1D","#A78CEE","#8365D4", "#9678E8","#B98AFA","#D798F6","#80D2F3","#F18EBF"),
            ["teal"]     = T("teal","#F2FBF9","#FFFFFF","#E7F5F2","#CEE7E1","#168C82","#24A99D","#0F7169","#D8F4EF","#C8EEE7","#203433","#6D8582","#0D1517","#48C9B8","#168C82", "#22C7B8","#48D7CB","#7AE7D9","#8AB8FF","#C792EA"),
            ["blue"]     = T("blue","#F3F8FF","#FFFFFF","#EAF2FF","#D3E2F6","#2979D8","#428DE3","#1F61AE","#DBEAFC","#CDE1FA","#1D2C3C","#71849A","#0D1420","#5AA3F4","#2979D8", "#3D8EF0","#63B3FF","#8DD3FF","#7E9CFF","#B18CFF"),
            ["navy"]     = T("navy","#101827","#182236","#202E45","#32425D","#5FA9E8","#79BBF0","#4587C0","#203E5A","#294E70","#EEF5FA","#A8B9C7","#070C14","#69B8F4","#7AC5FF", "#58B8FF","#65D9D0","#8F8CFF","#D287FF","#F08AB9"),
            ["violet"]   = T("violet","#F8F5FF","#FFFFFF","#F0EAFF","#E0D5F7","#7655D9","#8D6CE6","#5F42B3","#EAE2FF","#DFD3FF","#302843","#7D738D","#120E1D","#9D7CF1","#7655D9", "#8E68F1","#B07BFF","#D18CFF","#7ED7FF","#FF86BF"),
            ["purple"]   = T("purple","#FAF5FF","#FFFFFF","#F3E8FF","#E5D3F1","#9A42C8","#AD5AD5","#7D319F","#F0DCF8","#E9D0F5","#36253E","#846F8B","#160C1A","#BA69DF","#9A42C8", "#A954D7","#D36BE5","#F083CB","#7AA7FF","#73E0D1"),
            ["rose"]     = T("rose","#FFF5F8","#FFFFFF","#FCE8EF","#F1D4DE","#D64D79","#E4668E","#AD3D62","#F9DCE6","#F5D2DF","#3D2830","#8A7079","#190F13","#EA7196","#D64D79", "#E75A87","#FF79A1","#FF9EC1","#8FAEFF","#B887F4"),
            ["coral"]    = T("coral","#FFF7F4","#FFFFFF","#FCEBE5","#F1D8CF","#E0644D","#EC7B65","#B84E3C","#F9E0D9","#F6D5CC","#3B2B27","#89746E","#180F0C","#F0836C","#E0644D", "#EF6D57","#FF936C","#FFC36B","#69D7CA","#9A8DFF"),
            ["orange"]   = T("orange","#FFF8F0","#FFFFFF","#FFF0DD","#F2DCC1","#E77B22","#F18F39","#BE6116","#FAE5CF","#F7D9B8","#3B2D20","#897666","#17100B","#F2A050","#E77B22", "#F58E32","#FFB347","#FFD166","#7BDDC9","#9FA8FF"),
            ["amber"]    = T("amber","#FFFBEF","#FFFFFF","#FFF5D7","#F1E0B3","#C88B12","#DAA22D","#9D6B0C","#F8EBC9","#F4E2AD","#352F20","#807764","#15120B","#E5B746","#C88B12", "#E7A91F","#F8C64D","#FFE078","#72D5BF","#9A9FFF"),
            ["lime"]     = T("lime","#F7FCEB","#FFFFFF","#EEF7D6","#DDEAB9","#7AA31A","#8DB72B","#608413","#EAF5CC","#E2F0BD","#2D3522","#738060","#11150B","#9CCB39","#7AA31A", "#88B92A","#B3D94D","#DDEB74","#70D8C0","#86A8FF"),
            ["emerald"]  = T("emerald","#F1FAF5","#FFFFFF","#E4F4EB","#CCE6D7","#238B57","#35A36C","#1A7045","#D7F0E2","#C7E9D5","#21352B","#6F8277","#0A1510","#47B979","#238B57", "#2DA966","#52C987","#7DDEAA","#67D3D0","#8EA8FF"),
            ["cyan"]     = T("cyan","#EFFBFD","#FFFFFF","#E2F6FA","#CBE7ED","#1695B5","#2DAAC7","#0F7892","#D5F0F6","#C6EAF2","#20343A","#6E8288","#081417","#43C4DF","#1695B5", "#23B4D4","#57CEE4","#8CE4EF","#7BA7FF","#B48AF5"),
            ["silver"]   = T("silver","#F5F7F8","#FFFFFF","#ECEFF1","#D9E0E4","#607784","#758B96","#4B616C","#E3EAED","#DDE5E9","#273138","#73818A","#12171A","#8A9EA8","#607784", "#6D818D","#8EA2AD","#B3C2C9","#78D1C4","#8D9FE6"),
            ["custom"]   = T("custom","#F3FAF8","#FFFFFF","#EAF4F1","#D5E6E1","#2E8B83","#44A198","#236F68","#DFF3EF","#D5EEE9","#263238","#71808B","#101619","#57B7AD","#2E8B83", "#2E8B83","#56B8AA","#88D5CA","#9DB4FF","#C797F1"),
        };

    /// <summary>
    /// Builds a new list on every access.
    /// </summary>
    public IReadOnlyList<string> ThemeIds => Themes.Keys.ToList();

    public void ApplyTheme(string themeId, ResourceDictionary resources) =>
        ApplyTheme(themeId, null, resources);

    /// <summary>
    /// This overload always applies Light mode. Dark mode has to go through the four-argument form.
    /// </summary>
    public void ApplyTheme(string themeId, string? customAccentHex, ResourceDictionary resources) =>
        ApplyTheme(themeId, customAccentHex, ThemeModes.Light, resources);

    public void ApplyTheme(string themeId, string? customAccentHex, string mode, ResourceDictionary resources)
    {
        // Lookup ignores case. A null themeId throws here, because dictionary lookup rejects null
        // keys.
        ThemeDefinition t = Themes.TryGetValue(themeId, out ThemeDefinition? preset)
            ? preset
            : Themes["orange"];

        // An unparsable accent leaves the preset custom colors in place. A blank one parses as the
        // preset accent, so the derived shades are recomputed from it. For example, #2E8B83 gives
        // hover #339B92 (each channel times 1.12, truncated) and pressed #25716B (times 0.82).
        if (themeId.Equals("custom", StringComparison.OrdinalIgnoreCase) && TryColor(customAccentHex, out Color custom))
        {
            t = t with
            {
                Accent = Hex(custom),
                AccentHover = Hex(Adjust(custom, 1.12)),
                AccentPressed = Hex(Adjust(custom, 0.82)),
                AccentSoft = Hex(Mix(custom, Colors.White, 0.78)),
                Selected = Hex(Mix(custom, Colors.White, 0.68)),
                SeekRange = Hex(Mix(custom, Colors.White, 0.35)),
                CutMarker = Hex(custom),
            };
        }

        // Dark is the default, so any mode string other than Light turns dark mode on.
        bool dark = ThemeModes.Normalize(mode) == ThemeModes.Dark;
        Color accent = Rgb(t.Accent);
        // Accent itself stays unchanged in dark mode. Only the shades around it are recomputed,
        // using the accent already chosen (preset or custom).
        if (dark)
        {
            // 14% white lightens the accent, so hover and the cut marker stand out on the dark
            // surfaces.
            Color darkAccent = Mix(accent, Colors.White, 0.14);
            // Soft, selected and seek-range are mixed toward the dark surface rather than white.
            // AccentSoft keeps only 20% accent, so it reads as a faint tint.
            t = t with
            {
                Bg = Hex(DarkBg), Surface = Hex(DarkSurface), Surface2 = Hex(DarkSurface2),
                Border = Hex(DarkBorder),
                AccentHover = Hex(darkAccent), AccentPressed = Hex(Adjust(accent, 0.85)),
                AccentSoft = Hex(Mix(accent, DarkSurface, 0.80)), Selected = Hex(Mix(accent, DarkSurface, 0.72)),
                Text = Hex(DarkText), Muted = Hex(DarkMuted), Video = "#000000",
                SeekRange = Hex(Mix(accent, DarkSurface, 0.45)), CutMarker = Hex(darkAccent),
            };
        }

        // Several keys share a source: PlaylistActiveBrush reuses Selected, ActiveGlowBrush reuses
        // AccentHover, and Accent2Brush reuses the fifth visualizer color.
        Set(resources, "BgBrush", t.Bg); Set(resources, "PanelBrush", t.Surface);
        Set(resources, "Panel2Brush", t.Surface2); Set(resources, "BorderBrush", t.Border);
        Set(resources, "AccentBrush", t.Accent); Set(resources, "AccentHoverBrush", t.AccentHover);
        Set(resources, "AccentPressedBrush", t.AccentPressed); Set(resources, "AccentSoftBrush", t.AccentSoft);
        Set(resources, "SelectedBrush", t.Selected); Set(resources, "TextBrush", t.Text);
        Set(resources, "MutedBrush", t.Muted); Set(resources, "VideoBrush", t.Video);
        Set(resources, "SeekRangeBrush", t.SeekRange); Set(resources, "CutMarkerBrush", t.CutMarker);
        Set(resources, "PlaylistActiveBrush", t.Selected); Set(resources, "ActiveGlowBrush", t.AccentHover);
        Set(resources, "Accent2Brush", t.Visualizer[4]);
        // Writes Visualizer1Brush through Visualizer5Brush from indexes 0 to 4.
        for (int i = 0; i < 5; i++) Set(resources, $"Visualizer{i + 1}Brush", t.Visualizer[i]);

        // In light mode, hover and track are the text color blended into the surface. For cream,
        // Mix(#2E2925, #FFFFFF, 0.93) gives #F0F0EF.
        Color surface = Rgb(t.Surface), text = Rgb(t.Text);
        Set(resources, "HoverBrush", dark ? Hex(DarkHover) : Hex(Mix(text, surface, 0.93)));
        Set(resources, "TrackBrush", dark ? Hex(DarkTrack) : Hex(Mix(text, surface, 0.82)));
        Set(resources, "MenuBrush", dark ? Hex(DarkSurface) : t.Surface);
        Set(resources, "InputBrush", dark ? Hex(DarkBg) : t.Surface);
        Set(resources, "ChromeBrush", dark ? "#121419" : t.Surface);
        // Luminance is computed on the stored channel values without linearizing them. Amber
        // #C88B12 scores about 0.56, so white text is used on it.
        Set(resources, "OnAccentBrush", Luminance(accent) > 0.62 ? "#15171C" : "#FFFFFF");
        // These include an alpha byte (#AARRGGBB), so the overlay is slightly translucent; in
        // light mode it takes the palette's surface, as the input brush does, so the text on it
        // keeps its contrast.
        Set(resources, "OverlayBrush", dark ? "#E6101217" : "#EA" + t.Surface[1..]);
        // IsDark reads this flag back.
        resources["IsDarkTheme"] = dark;
        // The gradient end is the accent rotated 38 degrees backwards in hue. Orange #E77B22, at
        // about 27 degrees, ends near 349 degrees, a pinkish red.
        Color end = ShiftHue(accent, -38);
        // Runs diagonally from top-left to bottom-right. Frozen brushes cannot be mutated, so
        // these are replaced on every call instead of being updated in place as Set does.
        var gradient = new LinearGradientBrush(accent, end, new Point(0, 0), new Point(1, 1));
        gradient.Freeze();
        resources["AccentGradientBrush"] = gradient;
        var horizontal = new LinearGradientBrush(accent, end, 0);
        horizontal.Freeze();
        resources["AccentGradientHorizontalBrush"] = horizontal;
        // Takes the halfway point of the two gradient ends.
        Set(resources, "AccentGlowColorBrush", Hex(Mix(accent, end, 0.5)));
        ApplyTitleBars(dark);
    }

    /// <summary>
    /// Returns an HRESULT, where 0 means success. That result is what triggers the fallback in
    /// ApplyTitleBar.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Any exception is swallowed, so a failed title-bar change never interrupts theming.
    /// </summary>
    public static void ApplyTitleBar(Window window, bool dark)
    {
        try
        {
            nint hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            // A window whose native handle does not exist yet gets no change.
            if (hwnd == IntPtr.Zero) return;
            int value = dark ? 1 : 0;
            // Windows 10/11. Older builds fall back to attribute 19.
            if (DwmSetWindowAttribute(hwnd, 20, ref value, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref value, sizeof(int));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns false for a null dictionary, a missing key or a non-bool value.
    /// </summary>
    public static bool IsDark(ResourceDictionary? resources) =>
        resources?["IsDarkTheme"] is bool dark && dark;

    private static void ApplyTitleBars(bool dark)
    {
        // Without a running WPF Application there are no windows to update.
        if (WpfApplication.Current == null) return;
        foreach (object item in WpfApplication.Current.Windows)
            ApplyTitleBar((Window)item, dark);
    }

    /// <summary>
    /// params gathers the trailing arguments into the visualizer array.
    /// </summary>
    private static ThemeDefinition T(string id, string bg, string s, string s2, string border,
        string accent, string hover, string pressed, string soft, string selected,
        string text, string muted, string video, string seek, string cut,
        params string[] visualizer) => new(id,bg,s,s2,border,accent,hover,pressed,soft,
        selected,text,muted,video,seek,cut,visualizer);

    /// <summary>
    /// An unparsable hex throws here, because nothing checks it first.
    /// </summary>
    private static void Set(ResourceDictionary resources, string key, string hex)
    {
        Color color = (Color)ColorConverter.ConvertFromString(hex);
        // Changing the color of an existing unfrozen brush updates every element already holding
        // that brush, including StaticResource users. A replaced brush reaches only
        // DynamicResource references.
        if (resources.Contains(key) && resources[key] is SolidColorBrush existing && !existing.IsFrozen)
        {
            existing.Color = color;
        }
        else
        {
            resources[key] = new SolidColorBrush(color);
        }
    }

    private static bool TryColor(string? raw, out Color color)
    {
        // Blank input is treated as success with the preset custom accent. Only a parse failure
        // returns false, with Teal as a placeholder value.
        try { color = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(raw) ? "#2E8B83" : raw!)!; return true; }
        catch { color = Colors.Teal; return false; }
    }
    /// <summary>
    /// The dark-mode neutrals are fixed colors, so the same values apply under every theme.
    /// </summary>
    private static readonly Color DarkBg = Rgb("#0E1014");
    private static readonly Color DarkSurface = Rgb("#16191F");
    private static readonly Color DarkSurface2 = Rgb("#1E222A");
    private static readonly Color DarkBorder = Rgb("#2A2F39");
    private static readonly Color DarkText = Rgb("#E8EBF0");
    private static readonly Color DarkMuted = Rgb("#949DAB");
    private static readonly Color DarkHover = Rgb("#252A33");
    private static readonly Color DarkTrack = Rgb("#3A404B");

    private static Color Rgb(string hex) => (Color)ColorConverter.ConvertFromString(hex)!;
    /// <summary>
    /// Writes #RRGGBB only, dropping alpha.
    /// </summary>
    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    /// <summary>
    /// Scales each channel by f, clamps it to 0–255 and truncates, so brightening never wraps past
    /// 255.
    /// </summary>
    private static Color Adjust(Color c, double f) => Color.FromRgb(
        (byte)Math.Clamp(c.R * f, 0, 255), (byte)Math.Clamp(c.G * f, 0, 255), (byte)Math.Clamp(c.B * f, 0, 255));
    /// <summary>
    /// Blends linearly per channel and truncates: bWeight 0 returns a and 1 returns b. Weights are
    /// expected between 0 and 1, since no clamp guards the byte cast.
    /// </summary>
    private static Color Mix(Color a, Color b, double bWeight) => Color.FromRgb(
        (byte)(a.R * (1 - bWeight) + b.R * bWeight), (byte)(a.G * (1 - bWeight) + b.G * bWeight),
        (byte)(a.B * (1 - bWeight) + b.B * bWeight));
    private static double Luminance(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255;

    /// <summary>
    /// Converts to HSV, rotates the hue, converts back, and keeps saturation and value.
    /// </summary>
    private static Color ShiftHue(Color c, double degrees)
    {
        double r = c.R / 255d, g = c.G / 255d, b = c.B / 255d;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), delta = max - min;
        // Hue comes from whichever channel is largest. When red is largest it can come out
        // negative, and the wrap below corrects that.
        double hue = delta == 0 ? 0 : max == r ? 60 * (((g - b) / delta) % 6) : max == g ? 60 * ((b - r) / delta + 2) : 60 * ((r - g) / delta + 4);
        double saturation = max == 0 ? 0 : delta / max, value = max;
        // The double modulo folds any result into 0–360. For example, 20 − 38 = −18 becomes 342.
        hue = ((hue + degrees) % 360 + 360) % 360;
        // Chroma is the spread between the channels. x is the secondary channel for the hue's
        // 60-degree sector, and m lifts all three channels back to the original brightness.
        double chroma = value * saturation, x = chroma * (1 - Math.Abs((hue / 60) % 2 - 1)), m = value - chroma;
        (double br, double bg, double bb) = hue switch
        {
            < 60 => (chroma, x, 0d), < 120 => (x, chroma, 0d), < 180 => (0d, chroma, x),
            < 240 => (0d, x, chroma), < 300 => (x, 0d, chroma), _ => (chroma, 0d, x)
        };
        // Rounds instead of truncating, so a zero shift reproduces the input color.
        return Color.FromRgb((byte)Math.Round((br + m) * 255), (byte)Math.Round((bg + m) * 255), (byte)Math.Round((bb + m) * 255));
    }
}
