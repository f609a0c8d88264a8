using System.Windows;
using SELVEZO.MediaStudio.Models;

namespace SELVEZO.MediaStudio.Dialogs;

/// <summary>Sửa tên bài, nghệ sĩ và album của một file trong thư viện.</summary>
public partial class EditTrackDialog : Window
{
    /// <summary>The edited metadata, set when OK closes the dialog.</summary>
    public TrackMetadata Result { get; private set; } = new();

    public EditTrackDialog(string filePath, TrackMetadata metadata, string displayTitle)
    {
        InitializeComponent();
        HeaderText.Text = displayTitle;
        PathText.Text = filePath;
        TitleBox.Text = metadata.Title;
        ArtistBox.Text = metadata.Artist;
        AlbumBox.Text = metadata.Album;
        Loaded += (_, _) =>
        {
            TitleBox.Focus();
            TitleBox.SelectAll();
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Result = new TrackMetadata { Title = TitleBox.Text.Trim(), Artist = ArtistBox.Text.Trim(), Album = AlbumBox.Text.Trim() };
        DialogResult = true;
    }
}
