/*
 * Computes a window's first placement on a work area, and keeps a saved placement only if it is
 * still mostly on screen; otherwise the initial placement replaces it.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using SELVEZO.MediaStudio.Models;

namespace SELVEZO.MediaStudio.Services
{
    public readonly record struct WindowBounds(
        double Left,
        double Top,
        double Width,
        double Height,
        bool Maximized = false);

    /// <summary>
    /// Layout rules for the initial window placement and for restoring a
    /// saved placement.
    /// </summary>
    public sealed class WindowLayoutService
    {
        public WindowBounds CalculateInitial(Rect workArea)
        {
            // The window is 82% of the work area, kept between 980×650 and 1500×980, and centred.
            // A 1920×1040 area at the origin gives 1500×852.8 at (210, 93.6).
            var width = Math.Clamp(workArea.Width * .82, 980, 1500);
            var height = Math.Clamp(workArea.Height * .82, 650, 980);
            return new WindowBounds(
                workArea.Left + (workArea.Width - width) / 2,
                workArea.Top + (workArea.Height - height) / 2,
                width,
                height,
                false);
        }

        public WindowBounds SanitizeSaved(
            WindowBounds saved,
            System.Collections.Generic.IReadOnlyList<Rect> workAreas)
        {
            var current = new Rect(saved.Left, saved.Top, saved.Width, saved.Height);
            // A saved placement is kept only if one work area covers at least 70% of it, for
            // example 560,000 of a 1000×800 window.
            var visible = workAreas.Any(area =>
            {
                var intersection = Rect.Intersect(area, current);
                return !intersection.IsEmpty &&
                    intersection.Width * intersection.Height >=
                        saved.Width * saved.Height * .70;
            });
            // Replacement bounds are never maximized. With no work areas,
            // SystemParameters.WorkArea is used.
            return visible ? saved : CalculateInitial(workAreas.Count > 0
                ? workAreas[0]
                : SystemParameters.WorkArea);
        }
    }
}
