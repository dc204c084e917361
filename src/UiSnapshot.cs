/// <summary>
/// Captures a Windows Forms window to a PNG file - for verifying after an
/// update that a screen really renders.
///
/// Uses PrintWindow() with PW_RENDERFULLCONTENT; if that fails, falls back
/// to Control.DrawToBitmap().
/// </summary>
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenvaTra {
    public static class UiSnapshot {
        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        public static int Run(string outPng, Form f) {
            f.StartPosition = FormStartPosition.CenterScreen;
            f.TopMost = true;
            Timer t = new Timer();
            t.Interval = 1500; // Let controls lay out and images load first.
            t.Tick += delegate {
                // Stop first so the capture runs only once.
                t.Stop();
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
                        // DrawToBitmap result instead.
                        if (!got) {
                            f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                        }
                        bmp.Save(outPng, ImageFormat.Png);
                    }
                } catch { }
                Application.Exit();
            };
            t.Start();
            // Blocks until Application.Exit in the tick handler ends the message loop.
            Application.Run(f);
            return 0;
        }
    }
}
