/*
 * Splits a work area into a grid of equal rectangles for one to eight windows, choosing more rows
 * on a portrait area and more columns on a landscape one.
 */
using System.Windows;

namespace SELVEZO.MediaStudio.Services;

public readonly record struct WindowTileRect(double Left, double Top, double Width, double Height);

public sealed class DesktopWindowTilingService
{
    public IReadOnlyList<WindowTileRect> Calculate(Rect workArea, int requestedCount)
    {
        // Any count below 1 becomes 1 and any above 8 becomes 8. A square area counts as
        // landscape.
        var count = Math.Clamp(requestedCount, 1, 8);
        var portrait = workArea.Height > workArea.Width;
        var (columns, rows) = GetGrid(count, portrait);
        var tileWidth = workArea.Width / columns;
        var tileHeight = workArea.Height / rows;
        var tiles = new List<WindowTileRect>(count);
        // Tiles fill row by row. On a 1920×1080 area with 5 windows the grid is 3×2 with 640×540
        // tiles, and tile 4 lands at row 1, column 1, offset (640, 540). The sixth cell stays
        // empty.
        for (var i = 0; i < count; i++)
        {
            var row = i / columns;
            var column = i % columns;
            tiles.Add(new WindowTileRect(
                workArea.Left + column * tileWidth,
                workArea.Top + row * tileHeight,
                tileWidth,
                tileHeight));
        }
        return tiles;
    }

    private static (int Columns, int Rows) GetGrid(int count, bool portrait)
    {
        if (portrait)
        {
            // Counts 5 and 7 leave one cell of their grid unused.
            return count switch
            {
                <= 1 => (1, 1),
                2 => (1, 2),
                3 => (1, 3),
                4 => (2, 2),
                5 or 6 => (2, 3),
                _ => (2, 4),
            };
        }
        return count switch
        {
            <= 1 => (1, 1),
            2 => (2, 1),
            3 => (3, 1),
            4 => (2, 2),
            5 or 6 => (3, 2),
            _ => (4, 2),
        };
    }
}
