/*
 * Shared colours for the installer's drawing; Card uses Green for the selection and badge, and
 * Text and Muted for its text.
 */
using System.Drawing;

namespace Brirotia
{
    static class Theme
    {
        public static readonly Color Green = Color.FromArgb(46, 125, 50);
        public static readonly Color GreenDark = Color.FromArgb(27, 94, 32);
        public static readonly Color Text = Color.FromArgb(33, 33, 33);
        public static readonly Color Muted = Color.FromArgb(110, 110, 110);
        public static readonly Color Orange = Color.FromArgb(245, 124, 0);
    }
}
