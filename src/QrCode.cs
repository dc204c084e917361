using System.Drawing;
using System.Drawing.Drawing2D;
using QRCoder;

namespace ZenvaTra
{
    // QR code as a px-by-px bitmap (QRCoder).
    public static class QrCode
    {
        public static Bitmap Render(string text, int px)
        {
            using (var gen = new QRCodeGenerator())
            using (QRCodeData data = gen.CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M))
            using (var qr = new QRCoder.QRCode(data))
            using (Bitmap modul = qr.GetGraphic(1))
            {
                var bmp = new Bitmap(px, px);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(modul, new Rectangle(0, 0, px, px));
                }
                return bmp;
            }
        }
    }
}
