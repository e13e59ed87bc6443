using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Spanreed.Tests
{
    public class WaveFormWindowTests
    {
        /// <summary>
        /// Paints the window's SkiaSharp view into a bitmap.
        /// </summary>
        private static Bitmap Draw(WaveFormWindow window)
        {
            var view = window.Controls[0];
            var bitmap = new Bitmap(view.Width, view.Height);
            view.DrawToBitmap(bitmap, new Rectangle(0, 0, view.Width, view.Height));
            return bitmap;
        }

        /// <summary>
        /// Bright pixels along the middle row, away from the border.
        /// </summary>
        private static int BarPixels(Bitmap bitmap)
        {
            return Enumerable.Range(20, bitmap.Width - 40).Count(x => bitmap.GetPixel(x, bitmap.Height / 2).GetBrightness() > 0.3f);
        }

        private static int AmberPixels(Bitmap bitmap)
        {
            int count = 0;
            for (int x = 0; x < bitmap.Width; x++)
            {
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Color pixel = bitmap.GetPixel(x, y);
                    count += pixel.R - pixel.B > 80 && pixel.G > pixel.B ? 1 : 0;
                }
            }
            return count;
        }

        private static int BluePixels(Bitmap bitmap)
        {
            int count = 0;
            for (int x = 0; x < bitmap.Width; x++)
            {
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Color pixel = bitmap.GetPixel(x, y);
                    count += pixel.B - pixel.R > 80 ? 1 : 0;
                }
            }
            return count;
        }

        private static WaveFormWindow Loud(VisualizerTheme theme)
        {
            var window = new WaveFormWindow();
            window.SetTheme(theme);
            for (int i = 0; i < 40; i++)
            {
                window.UpdateAudioLevel(0.9f);
            }
            return window;
        }

        [Fact]
        public void LoudLevelsDrawBarsWhereZeroLevelsDrawNone()
        {
            int loud = 0, silent = -1;
            Ui.OnSta(() =>
            {
                using (var window = Loud(VisualizerTheme.Monochrome))
                {
                    loud = BarPixels(Draw(window));
                }
                using (var window = new WaveFormWindow())
                {
                    silent = BarPixels(Draw(window));
                }
            });

            Assert.True(loud > 60, $"{loud} bar pixels");
            Assert.Equal(0, silent);
        }

        [Fact]
        public void DeadInputForOverTwoSecondsShowsTheAmberGlow()
        {
            int before = -1, after = 0;
            Ui.OnSta(() =>
            {
                using (var window = new WaveFormWindow())
                {
                    window.UpdateAudioLevel(0f);
                    before = AmberPixels(Draw(window));
                    Thread.Sleep(2100);
                    window.UpdateAudioLevel(0f);
                    for (int frame = 0; frame < 10; frame++)
                    {
                        after = AmberPixels(Draw(window));
                    }
                }
            });

            Assert.Equal(0, before);
            Assert.True(after > 100, $"{after} amber pixels");
        }

        [Fact]
        public void ASuccessFadesOutBlueAndTheResetBringsBackTheNormalBorder()
        {
            int amber = -1, blue = 0, blueAfterReset = -1;
            float glow = 0;
            Ui.OnSta(() =>
            {
                using (var window = new WaveFormWindow())
                {
                    window.ShowSuccessAnimationAndClose();
                    while (Ui.Get<bool>(window, "isShowingSuccessAnimation"))
                    {
                        Application.DoEvents();
                    }
                    Bitmap fading = Draw(window);
                    glow = Ui.Get<float>(window, "warningGlowIntensity");
                    amber = AmberPixels(fading);
                    blue = BluePixels(fading);

                    window.ResetWarningState();
                    blueAfterReset = BluePixels(Draw(window));
                }
            });

            Assert.True(glow > 0.5f, $"glow {glow}");
            Assert.Equal(0, amber);
            Assert.True(blue > 100, $"{blue} blue pixels");
            Assert.Equal(0, blueAfterReset);
        }

        [Fact]
        public void PurpleAndMonochromeDrawDifferently()
        {
            Color purple = Color.Empty, monochrome = Color.Empty;
            Ui.OnSta(() =>
            {
                using (var window = Loud(VisualizerTheme.Purple))
                {
                    Bitmap bitmap = Draw(window);
                    purple = bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2);
                }
                using (var window = Loud(VisualizerTheme.Monochrome))
                {
                    Bitmap bitmap = Draw(window);
                    monochrome = bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2);
                }
            });

            Assert.NotEqual(monochrome.ToArgb(), purple.ToArgb());
            Assert.True(purple.B > purple.G, $"purple {purple}");
        }
    }
}
