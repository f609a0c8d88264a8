using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELVEZO.MediaStudio.Dialogs;

/// <summary>Chọn một màu: nhập mã hex hoặc bấm một ô màu có sẵn; OK trả về "#RRGGBB".</summary>
public partial class ColorPickerWindow : Window
{
    public string SelectedColorHex { get; private set; }

    public ColorPickerWindow(string initialHex)
    {
        InitializeComponent();
        SelectedColorHex = initialHex;
        HexBox.Text = initialHex;
        Loaded += (_, _) =>
        {
            HexBox.Focus();
            HexBox.SelectAll();
        };
    }

    /// <summary>Accepts six hex digits with or without a leading '#'.</summary>
    private static bool TryParseHex(string text, out Color color)
    {
        var hex = text.Trim().TrimStart('#');
        if (hex.Length == 6 && int.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
        {
            color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
            return true;
        }
        color = default;
        return false;
    }

    private void HexBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The preview keeps the last valid colour while the text is incomplete.
        if (TryParseHex(HexBox.Text, out var color)) Preview.Background = new SolidColorBrush(color);
    }

    private void Swatch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string hex }) HexBox.Text = hex;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!TryParseHex(HexBox.Text, out var color))
        {
            MessageBox.Show(this, "Mã màu không hợp lệ. Hãy nhập dạng #RRGGBB, ví dụ #2E8B83.", "SELVEZO Media Player",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SelectedColorHex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        DialogResult = true;
    }
}
