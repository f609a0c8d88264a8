/*
 * Single-line text prompt: the constructor fills the prompt, the optional hint, the initial value
 * and the button text, then focuses and selects the box on load. The OK button and Enter both go
 * through Accept, which warns on blank input or else sets DialogResult; callers then read the
 * trimmed Value.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace SELVEZO.MediaStudio.Dialogs
{
    public partial class TextEntryDialog : Window
    {
        private readonly string _emptyMessage;

        public string Value => ValueBox.Text.Trim();

        public TextEntryDialog(string title,
            string prompt,
            string initialValue = "",
            string? hint = null,
            string okText = "Tạo Playlist",
            string emptyMessage = "Hãy nhập tên Playlist.")
        {
            InitializeComponent();
            Title = title;
            PromptText.Text = prompt;
            ValueBox.Text = initialValue;
            if (hint != null) HintText.Text = hint;
            // A null hint keeps whatever text HintText already had, and the hint is collapsed if
            // that text is blank.
            HintText.Visibility = string.IsNullOrWhiteSpace(HintText.Text)
                ? Visibility.Collapsed : Visibility.Visible;
            OkButton.Content = okText;
            _emptyMessage = emptyMessage;
            Loaded += (_, _) =>
            {
                ValueBox.Focus();
                // Selecting everything lets typing replace the initial value at once.
                ValueBox.SelectAll();
            };
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => Accept();

        private void ValueBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Accept();
                e.Handled = true;
            }
        }

        private void Accept()
        {
            if (string.IsNullOrWhiteSpace(ValueBox.Text))
            {
                MessageBox.Show(this, _emptyMessage, "SELVEZO Media Player",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Setting DialogResult closes a dialog opened with ShowDialog, while blank input
            // returns early above and leaves it open.
            DialogResult = true;
        }
    }
}
