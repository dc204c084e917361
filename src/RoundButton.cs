/*
 * Custom-painted WinForms visuals: a button subclass drawn as a rounded rectangle with a vertical
 * gradient whose tint follows hover and press state, and a stateless helper that paints a rounded
 * check box, check mark, focus outline and label onto a given control's Graphics. Both first clear
 * to the parent's back colour, using a fixed dark colour when that colour is translucent, so the
 * area outside the rounded corners matches the surface behind. The button's mouse overrides only
 * set two flags and call Invalidate, and OnPaint reads those flags to choose colours. The helper
 * takes checked, hover and focus flags as arguments on every call.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Speech.Recognition;
using System.Web.Script.Serialization;
using Drawing2D = System.Drawing.Drawing2D;

namespace ZenvaTra
{
    public class RoundButton : Button
    {
        private bool _hover = false;
        private bool _down = false;

        /// <summary>
        /// Corner radius in pixels, clamped in OnPaint to half the height; a 30-pixel-tall button
        /// with Radius 20 draws with 15, giving fully round ends.
        /// </summary>
        public int Radius = 10;

        public RoundButton()
        {
            // OnPaint draws the whole face into a double buffer, and ResizeRedraw repaints
            // everything on resize so the corner arcs are rebuilt for the new size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            // Clearing _down here stops a press dragged off the button from staying drawn as
            // pressed.
            _down = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            _down = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _down = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Adds d to each RGB channel and clamps to 0..255, keeping alpha; (250,100,5) shifted by
        /// 22 gives (255,122,27).
        /// </summary>
        private static Color Shift(Color c, int d)
        {
            return Color.FromArgb(c.A, Math.Max(0, Math.Min(255, c.R + d)), Math.Max(0, Math.Min(255, c.G + d)), Math.Max(0, Math.Min(255, c.B + d)));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;

            Color pc = Parent != null ? Parent.BackColor : Color.Black;
            // Clear fills the corners outside the rounded path, so a translucent parent colour is
            // swapped for an opaque one.
            if (pc.A < 255) pc = Color.FromArgb(6, 11, 22);
            g.Clear(pc);

            // One pixel is taken off the width and height so the outline drawn along the path's
            // right and bottom edges stays inside the client area.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            int rd = Math.Min(Radius, Height / 2);

            using (Drawing2D.GraphicsPath p = new Drawing2D.GraphicsPath())
            {
                p.AddArc(r.X, r.Y, rd * 2, rd * 2, 180, 90);
                p.AddArc(r.Right - (rd * 2), r.Y, rd * 2, rd * 2, 270, 90);
                p.AddArc(r.Right - (rd * 2), r.Bottom - (rd * 2), rd * 2, rd * 2, 0, 90);
                p.AddArc(r.X, r.Bottom - (rd * 2), rd * 2, rd * 2, 90, 90);
                p.CloseFigure();

                // Disabled wins over everything else, then pressed (22 darker), then hover (22
                // lighter); the gradient runs from 14 lighter at the top to 10 darker at the
                // bottom.
                Color ft = !Enabled ? Color.FromArgb(51, 65, 85) : (_down ? Shift(BackColor, -22) : (_hover ? Shift(BackColor, 22) : BackColor));

                using (Drawing2D.LinearGradientBrush b = new Drawing2D.LinearGradientBrush(r, Shift(ft, 14), Shift(ft, -10), 90f))
                {
                    g.FillPath(b, p);
                }

                using (Pen pen = new Pen(Color.FromArgb(40, 255, 255, 255)))
                {
                    g.DrawPath(pen, p);
                }
            }

            // NoPrefix shows an ampersand literally rather than as a mnemonic underline.
            TextRenderer.DrawText(g, Text, Font, r, Enabled ? ForeColor : Color.FromArgb(148, 163, 184), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
    }

    internal static class SpiritBoxPaint
    {
        public static void Draw(Graphics g, Control ctrl, bool isChecked, bool hover, bool focused)
        {
            g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            Color pc = ctrl.Parent != null ? ctrl.Parent.BackColor : Color.FromArgb(6, 11, 22);
            if (pc.A < 255) pc = Color.FromArgb(6, 11, 22);
            g.Clear(pc);

            // Weighted luma with integer maths; the fallback (6,11,22) gives 10759/1000 = 10, so
            // it is treated as dark, while white gives 255 and is treated as light.
            bool isLightBg = (pc.R * 299 + pc.G * 587 + pc.B * 114) / 1000 > 140;

            int size = 22;
            int left = 2;
            // Centres the 22-pixel box vertically but keeps it at least 1 pixel down; a
            // 30-pixel-tall control gives top 4.
            int top = Math.Max(1, (ctrl.Height - size) / 2);
            Rectangle box = new Rectangle(left, top, size, size);
            int r = 5;

            using (Drawing2D.GraphicsPath p = new Drawing2D.GraphicsPath())
            {
                p.AddArc(box.X, box.Y, r * 2, r * 2, 180, 90);
                p.AddArc(box.Right - (r * 2), box.Y, r * 2, r * 2, 270, 90);
                p.AddArc(box.Right - (r * 2), box.Bottom - (r * 2), r * 2, r * 2, 0, 90);
                p.AddArc(box.X, box.Bottom - (r * 2), r * 2, r * 2, 90, 90);
                p.CloseFigure();

                Color fill = isChecked ? (hover ? Color.FromArgb(14, 165, 233) : Color.FromArgb(2, 132, 199)) : (isLightBg ? Color.White : Color.FromArgb(11, 19, 38));
                Color lineColor = isChecked ? (isLightBg ? Color.FromArgb(3, 105, 161) : Color.FromArgb(56, 189, 248)) : (hover ? (isLightBg ? Color.FromArgb(2, 132, 199) : Color.FromArgb(0, 225, 255)) : (isLightBg ? Color.FromArgb(71, 85, 105) : Color.FromArgb(148, 163, 184)));

                using (SolidBrush sb = new SolidBrush(fill))
                {
                    g.FillPath(sb, p);
                }
                using (Pen bp = new Pen(lineColor, 2f))
                {
                    g.DrawPath(bp, p);
                }
            }

            if (isChecked)
            {
                using (Pen cp = new Pen(Color.White, 2.5f))
                {
                    cp.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    cp.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    cp.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                    // The check mark's points are offsets inside the 22-pixel box, so it moves
                    // with left and top.
                    g.DrawLines(cp, new PointF[] { new PointF(left + 5, top + 11.5f), new PointF(left + 9.6f, top + 16f), new PointF(left + 17.2f, top + 6.8f) });
                }
            }

            if (focused)
            {
                using (Pen fp = new Pen(isLightBg ? Color.FromArgb(2, 132, 199) : Color.FromArgb(0, 225, 255), 1.5f))
                {
                    fp.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                    // The dotted focus frame spans the full width from 2 pixels above the box, its
                    // height capped at the control height less one.
                    g.DrawRectangle(fp, 0, Math.Max(0, top - 2), Math.Max(1, ctrl.Width - 1), Math.Min(ctrl.Height - 1, size + 4));
                }
            }

            // The label starts 9 pixels right of the box (x 33) and is at least 10 pixels wide
            // even on a very narrow control.
            Rectangle tr = new Rectangle(left + size + 9, 0, Math.Max(10, ctrl.Width - (left + size + 11)), ctrl.Height);
            Color trgt = !ctrl.Enabled ? Color.FromArgb(100, 116, 139) : ctrl.ForeColor;
            TextRenderer.DrawText(g, ctrl.Text, ctrl.Font, tr, trgt, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
