using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SELVEZO.MediaStudio.Playback;
using SELVEZO.MediaStudio.Services;

namespace SELVEZO.MediaStudio.Dialogs;

/// <summary>Hiệu ứng của cửa sổ phát: bộ cân bằng và chế độ âm thanh, chỉnh hình ảnh, đồng bộ phụ đề. Mọi thay đổi áp dụng ngay.</summary>
public partial class EffectsWindow : Window
{
    private readonly PlaybackEffectsService _effects;
    private readonly Func<long> _currentSubtitleDelayMs;
    private readonly Action<long> _applySubtitleDelayMs;
    private readonly Slider[] _bands = new Slider[EqualizerMath.BandCount];

    /// <summary>
    /// True while the controls are filled from the service, so their change handlers do not write
    /// the same values back. Starts true because InitializeComponent raises ValueChanged.
    /// </summary>
    private bool _loading = true;

    public EffectsWindow(PlaybackEffectsService effects, Func<long> currentSubtitleDelayMs, Action<long> applySubtitleDelayMs)
    {
        _effects = effects;
        _currentSubtitleDelayMs = currentSubtitleDelayMs;
        _applySubtitleDelayMs = applySubtitleDelayMs;
        InitializeComponent();

        for (var i = 0; i < EqualizerMath.BandCount; i++)
        {
            var band = i;
            var slider = new Slider
            {
                Orientation = Orientation.Vertical, Height = 150, HorizontalAlignment = HorizontalAlignment.Center,
                Minimum = EqualizerMath.MinDb, Maximum = EqualizerMath.MaxDb, TickFrequency = 1, IsSnapToTickEnabled = true,
                AutoToolTipPlacement = AutoToolTipPlacement.TopLeft,
            };
            slider.ValueChanged += (_, e) => { if (!_loading) _effects.SetEqualizerBand(band, (float)e.NewValue); };
            var label = new TextBlock { Text = EqualizerMath.FrequencyLabel(band), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
            label.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            var column = new StackPanel();
            column.Children.Add(slider);
            column.Children.Add(label);
            BandsPanel.Children.Add(column);
            _bands[i] = slider;
        }
        LoadValues();
    }

    /// <summary>0: âm thanh, 1: hình ảnh, 2: đồng bộ phụ đề.</summary>
    public void ShowTab(int tab)
    {
        // Values are reread because the main window may have changed them since the last show.
        LoadValues();
        Tabs.SelectedIndex = Math.Clamp(tab, 0, Tabs.Items.Count - 1);
    }

    public void SetEngineNotice(bool usingDirectShow) =>
        EngineNotice.Visibility = usingDirectShow ? Visibility.Visible : Visibility.Collapsed;

    private void LoadValues()
    {
        _loading = true;
        var bands = _effects.EqualizerBands;
        for (var i = 0; i < _bands.Length; i++) _bands[i].Value = bands[i];
        StereoCombo.SelectedItem = StereoCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag as string, _effects.StereoMode, StringComparison.OrdinalIgnoreCase));
        var adjust = _effects.VideoAdjust;
        BrightnessSlider.Value = adjust.Brightness;
        ContrastSlider.Value = adjust.Contrast;
        SaturationSlider.Value = adjust.Saturation;
        HueSlider.Value = adjust.Hue;
        GammaSlider.Value = adjust.Gamma;
        DelayBox.Text = _currentSubtitleDelayMs().ToString(CultureInfo.InvariantCulture);
        _loading = false;
    }

    private void StereoCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || StereoCombo.SelectedItem is not ComboBoxItem { Tag: string mode }) return;
        _effects.SetStereoMode(mode);
    }

    private void ResetAudio_Click(object sender, RoutedEventArgs e)
    {
        _effects.ResetEqualizer();
        _effects.SetStereoMode("Stereo");
        LoadValues();
    }

    private void Adjust_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        _effects.SetVideoAdjust(new VideoAdjustState(
            (float)BrightnessSlider.Value, (float)ContrastSlider.Value, (float)SaturationSlider.Value,
            (float)HueSlider.Value, (float)GammaSlider.Value));
    }

    private void ResetPicture_Click(object sender, RoutedEventArgs e)
    {
        _effects.ResetVideoAdjust();
        LoadValues();
    }

    private void ApplyDelay(long ms)
    {
        _applySubtitleDelayMs(ms);
        // The main window clamps the delay, so the box shows what was actually applied.
        DelayBox.Text = _currentSubtitleDelayMs().ToString(CultureInfo.InvariantCulture);
    }

    private void DelayStep_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string text } && long.TryParse(text, out var step))
            ApplyDelay(_currentSubtitleDelayMs() + step);
    }

    private void DelayBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Text that does not parse reverts the box to the current delay.
        if (long.TryParse(DelayBox.Text, out var ms)) ApplyDelay(ms);
        else DelayBox.Text = _currentSubtitleDelayMs().ToString(CultureInfo.InvariantCulture);
    }

    private void DelayBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        DelayBox_LostFocus(sender, e);
        e.Handled = true;
    }

    private void ResetDelay_Click(object sender, RoutedEventArgs e) => ApplyDelay(0);
}
