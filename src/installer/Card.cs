/*
 * Paints a version card by hand. The background and border follow Selected, a bold title sits at
 * the top left, an optional green badge sits at the top right, and the description wraps below it.
 * Every offset goes through S, so the layout follows the scale given at construction.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Brirotia
{
    // Tarjeta de una version en la pagina de elegir: se pinta entera, asi un clic en cualquier sitio la elige.
    class Card : Control
    {
        readonly string title, text;
        readonly float scale;
        public bool Selected, Recommended;

        public Card(string title, string text, float scale)
        {
            this.title = title;
            this.text = text;
            this.scale = scale;
            Cursor = Cursors.Hand;
            DoubleBuffered = true;
        }

        /// <summary>
        /// Converts a design-size pixel value to the current scale. Math.Round rounds halves to
        /// even, so with scale 1.5, S(3) gives 4.5, which rounds to 4.
        /// </summary>
        int S(float v) { return (int)Math.Round(v * scale); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Selected ? Color.FromArgb(236, 246, 236) : Color.White);
            // Math.Max keeps the unselected border at least one pixel wide when S(1) rounds to 0,
            // which happens at a scale of 0.4.
            int w = Selected ? S(3) : Math.Max(1, S(1));
            // The pen is centred on the rectangle's edge, so offsetting by w/2 and shrinking by w
            // keeps the whole stroke inside the control.
            using (Pen p = new Pen(Selected ? Theme.Green : Color.FromArgb(210, 210, 210), w))
                g.DrawRectangle(p, w / 2f, w / 2f, Width - w, Height - w);

            using (Font f = new Font("Segoe UI", 16f, FontStyle.Bold))
                TextRenderer.DrawText(g, title, f, new Point(S(16), S(14)), Theme.Text);
            if (Recommended)
            {
                using (Font f = new Font("Segoe UI", 8.5f, FontStyle.Bold))
                {
                    Size sz = TextRenderer.MeasureText("Recomendada", f);
                    // The badge adds S(12) of padding to the text width, so its right edge lands
                    // at Width - S(16), the same margin the title has on the left.
                    Rectangle r = new Rectangle(Width - sz.Width - S(28), S(18), sz.Width + S(12), sz.Height + S(4));
                    using (Brush b = new SolidBrush(Theme.Green)) g.FillRectangle(b, r);
                    TextRenderer.DrawText(g, "Recomendada", f, r, Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
            // The body text starts at S(58), below the title, keeps S(16) margins on both sides
            // and wraps inside that box.
            TextRenderer.DrawText(g, text, Font, new Rectangle(S(16), S(58), Width - S(32), Height - S(70)),
                Theme.Muted, TextFormatFlags.WordBreak);
        }
    }
}
