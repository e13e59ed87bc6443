// Stand-in for the SkiaSharp.Views.WindowsForms package (not served here): the SKControl that
// WaveFormWindow draws on, rendering through SkiaSharp into a bitmap that WinForms paints.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace SkiaSharp.Views.Desktop
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }

    public class SKControl : Control
    {
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public SKControl()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Width <= 0 || Height <= 0)
            {
                return;
            }
            using (var bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb))
            {
                var rect = new Rectangle(0, 0, Width, Height);
                var data = bitmap.LockBits(rect, ImageLockMode.WriteOnly, bitmap.PixelFormat);
                try
                {
                    var info = new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                    using (var surface = SKSurface.Create(info, data.Scan0, data.Stride))
                    {
                        // The event is raised directly here, with no overridable OnPaintSurface
                        // step, unlike SkiaSharp's SKControl, which raises it from a virtual
                        // OnPaintSurface method.
                        PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                        surface.Canvas.Flush();
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
                e.Graphics.DrawImage(bitmap, rect);
            }
        }
    }
}
