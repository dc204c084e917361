/// <summary>
/// Captures a Windows Forms window to a PNG file - for verifying after an
/// update that a screen really renders.
///
/// Uses PrintWindow() with PW_RENDERFULLCONTENT; if that fails, falls back
/// to Zeichnen (Control.DrawToBitmap(), under Mono a copy of the screen).
/// </summary>
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenvaTra {
    public static class UiSnapshot {
        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        // Mono's DrawToBitmap paints only the control itself: there a window on the screen is copied
        // from the screen, one off the screen gets every visible child drawn in, back to front.
        public static void Zeichnen(Control c, Bitmap bmp) {
            if (Type.GetType("Mono.Runtime") == null) { c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height)); return; }
            // A window on the screen is taken from the screen (Mono draws list contents only there).
            Rectangle r = c.Parent == null ? c.Bounds : c.RectangleToScreen(c.ClientRectangle);
            if (c.Visible && Screen.PrimaryScreen.Bounds.Contains(r)) { using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size); return; }
            using (Bitmap b = Bild(c)) using (Graphics g = Graphics.FromImage(bmp)) g.DrawImage(b, 0, 0);
        }
        static Bitmap Bild(Control c) {
            Bitmap b = new Bitmap(Math.Max(1, c.Width), Math.Max(1, c.Height));
            c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
            // The client area's offset inside the control (border, title bar).
            Point o = Point.Empty;
            try { Point aussen = c.Parent != null ? c.Parent.PointToScreen(c.Location) : c.Location; Point innen = c.PointToScreen(Point.Empty); o = new Point(innen.X - aussen.X, innen.Y - aussen.Y); } catch { }
            using (Graphics g = Graphics.FromImage(b)) {
                g.SetClip(new Rectangle(o, c.ClientSize));
                for (int i = c.Controls.Count - 1; i >= 0; i--) {
                    Control k = c.Controls[i];
                    if (!k.Visible || k.Width <= 0 || k.Height <= 0) continue;
                    using (Bitmap kb = Bild(k)) g.DrawImage(kb, o.X + k.Left, o.Y + k.Top);
                }
            }
            return b;
        }

        static bool Wegschieben(Form f) {
            bool weg = false;
            if (Type.GetType("Mono.Runtime") == null) return false;
            foreach (Form o in Application.OpenForms.Cast<Form>().ToList())
                if (o != f && o.Visible && o.Left > -4000) { o.Location = new Point(-5000, -5000); weg = true; }
            return weg;
        }

        public static int Run(string outPng, Form f) {
            f.StartPosition = FormStartPosition.CenterScreen;
            f.TopMost = true;
            bool failed = false;
            Timer t = new Timer();
            t.Interval = 1500; // Let controls lay out and images load first.
            t.Tick += delegate {
                // Stop first so the capture runs only once.
                t.Stop();
                // A screen copy must not show a dialog over the window: it is moved aside first.
                if (Wegschieben(f)) { t.Start(); return; }
                try {
                    using (Bitmap bmp = new Bitmap(f.Width, f.Height)) {
                        bool got = false;
                        try {
                            using (Graphics g = Graphics.FromImage(bmp)) {
                                IntPtr hdc = g.GetHdc();
                                try {
                                    // The flag value 2 asks for the full content to be rendered,
                                    // including content drawn outside the classic paint path.
                                    got = PrintWindow(f.Handle, hdc, 2 /* PW_RENDERFULLCONTENT */);
                                } finally {
                                    g.ReleaseHdc(hdc);
                                }
                            }
                        } catch {
                            got = false;
                        }
                        // Runs when PrintWindow returns false or throws, so the PNG gets the
                        // Zeichnen result instead.
                        if (!got) {
                            Zeichnen(f, bmp);
                        }
                        bmp.Save(outPng, ImageFormat.Png);
                    }
                } catch { failed = true; }
                // A dialog still open over the window (the first-run setup) is closed first, so that
                // the exit reaches the main message loop and not only the dialog's own (Mono).
                foreach (Form o in new System.Collections.Generic.List<Form>(Application.OpenForms.Cast<Form>())) if (o != f && o.Modal) o.Close();
                f.BeginInvoke(new Action(Application.Exit));
            };
            t.Start();
            // Blocks until Application.Exit in the tick handler ends the message loop.
            Application.Run(f);
            return failed ? 1 : 0;
        }
    }
}
