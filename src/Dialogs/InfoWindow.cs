/*
 * Builds a report window from titled sections of key/value rows, laying each row out as a
 * two-column grid while writing the same content into a plain-text buffer. The constructor does
 * this in one pass, so the copy button places on the clipboard exactly the rows shown, in the same
 * order.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELVEZO.MediaStudio.Dialogs;

/// <summary>Cửa sổ thông tin đơn giản dùng chung cho MediaInfo/File Report: nhãn trái, giá trị chọn được bên phải, có nút sao chép.</summary>
public partial class InfoWindow : Window
{
    /// <summary>
    /// Filled only by the constructor and read only by Copy_Click.
    /// </summary>
    private readonly StringBuilder _plainText = new();

    public InfoWindow(string title, string header, string subHeader, IEnumerable<InfoSection> sections, double keyWidth = 170)
    {
        InitializeComponent();
        Title = title;
        HeaderText.Text = header;
        SubHeaderText.Text = subHeader;
        // A blank or whitespace sub-header is hidden here and left out of the copied text on the
        // next line.
        SubHeaderText.Visibility = string.IsNullOrWhiteSpace(subHeader) ? Visibility.Collapsed : Visibility.Visible;
        _plainText.AppendLine(header);
        if (!string.IsNullOrWhiteSpace(subHeader)) _plainText.AppendLine(subHeader);

        foreach (var section in sections)
        {
            // Each section starts with an empty line in the copied text, followed by its title and
            // then its rows indented two spaces, e.g. "  Codec: H.264".
            _plainText.AppendLine().AppendLine(section.Title);
            Sections.Children.Add(new TextBlock
            {
                Text = section.Title, FontWeight = FontWeights.SemiBold, FontSize = 14,
                Margin = new Thickness(0, 10, 0, 4), Foreground = (Brush)FindResource("AccentHoverBrush"),
            });
            foreach (var (key, value) in section.Rows)
            {
                _plainText.Append("  ").Append(key).Append(": ").AppendLine(value);
                var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                // The key column is fixed at keyWidth (170 by default) and the value column takes
                // the rest, so long keys wrap.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(keyWidth) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.Children.Add(new TextBlock { Text = key, Foreground = (Brush)FindResource("MutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 10, 0) });
                // A borderless read-only TextBox is used so that a single value can be selected
                // and copied.
                var box = new TextBox
                {
                    Text = value, IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                    Padding = new Thickness(0), Margin = new Thickness(0), TextWrapping = TextWrapping.Wrap,
                };
                Grid.SetColumn(box, 1);
                grid.Children.Add(box);
                Sections.Children.Add(grid);
            }
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // If setting the clipboard throws, the button text reports the failure.
        try { Clipboard.SetText(_plainText.ToString()); CopyButton.Content = "Đã sao chép"; }
        catch { CopyButton.Content = "Không sao chép được"; }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
