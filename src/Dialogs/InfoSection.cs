namespace SELVEZO.MediaStudio.Dialogs;

/// <summary>One titled group of InfoWindow: its rows are shown as label and value in order.</summary>
public sealed record InfoSection(string Title, IEnumerable<(string Key, string Value)> Rows);
