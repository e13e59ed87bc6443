/*
 * Shows a small borderless, always-on-top, pill-shaped window that draws recent audio levels as
 * glowing bars with SkiaSharp and signals state through a glow on its border. Callers push levels
 * through UpdateAudioLevel, which smooths them into a fixed queue of BAR_COUNT bars and keeps a
 * longer history to spot a silent, flat signal. A 16 ms timer repaints the view, and painting
 * eases the glow intensity and draws bars and border from that shared state. Show fades the window
 * in, the discard and success animations drive the glow directly before FadeOutAndHide, and
 * ResetWarningState clears everything so the window can be reused.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using SkiaSharp;
using SkiaSharp.Views.Desktop;

namespace Spanreed
{
    /// <summary>
    /// Picks an entry in ThemeColors.Themes, which holds one for each value, so the lookup in
    /// painting cannot miss.
    /// </summary>
    public enum VisualizerTheme
    {
        Purple,
        Monochrome
    }

    public partial class WaveFormWindow : Form
    {
        /// <summary>
        /// Number of bars, and the length audioLevels is held at; each bar gets one slot of
        /// contentWidth / BAR_COUNT.
        /// </summary>
        private const int BAR_COUNT = 40;
        /// <summary>
        /// The height is also the diameter of the end arcs that shape the window's rounded region.
        /// </summary>
        private const int WINDOW_WIDTH = 175;
        private const int WINDOW_HEIGHT = 47;
        private const float OUTER_GLOW_OPACITY = 0.9f;
        private const float INNER_GLOW_OPACITY = 1.0f;
        /// <summary>
        /// Used only as the blur sigma that softens each bar's edges.
        /// </summary>
        private const float SMOOTHING = 0.3f;

        private SKControl skiaView;
        /// <summary>
        /// One level per bar, oldest first; painting clamps each level to 0..1 and scales it to the
        /// content height.
        /// </summary>
        private Queue<float> audioLevels = new Queue<float>();
        private VisualizerTheme currentTheme = VisualizerTheme.Monochrome;
        private bool isDragging;
        private Point dragStartPosition;
        private System.Windows.Forms.Timer animationTimer;

        /// <summary>
        /// Sharp border stroke, glow stroke (half of which is its blur sigma), and the inset of the
        /// pill outline from the window edge.
        /// </summary>
        private const float BORDER_WIDTH = 1.6f;
        private const float BORDER_GLOW = 4.8f;
        private const float BORDER_OFFSET = 2.4f;

        /// <summary>
        /// The content box is (size - 2 * MARGIN) * CONTENT_SCALE, centred: on a 175 by 47 surface
        /// that is about 157.1 by 35.5 pixels.
        /// </summary>
        private const float MARGIN = 4.8f;

        private const float CONTENT_SCALE = 0.95f;

        // Define theme colors dictionary
        private class ThemeColors
        {
            /// <summary>
            /// For each theme: the bar gradient stops from top to bottom, the two glow gradient
            /// colours, and the colour the canvas is cleared to.
            /// </summary>
            public static readonly Dictionary<VisualizerTheme, (SKColor[] barGradient, SKColor glowStart, SKColor glowEnd, SKColor backgroundColor)> Themes =
                new Dictionary<VisualizerTheme, (SKColor[], SKColor, SKColor, SKColor)>
                {
                    {
                        VisualizerTheme.Purple,
                        (
                            new[] {
                                new SKColor(218, 112, 214, 100),  // orchid
                                new SKColor(147, 112, 219, 120),  // medium purple
                                new SKColor(65, 105, 225, 140),   // royal blue
                                new SKColor(0, 0, 255, 160),      // blue
                            },
                            new SKColor(65, 105, 225, 100),   // glow start
                            new SKColor(147, 112, 219, 180),  // glow end
                            SKColors.Black                     // background color
                        )
                    },
                    {
                        VisualizerTheme.Monochrome,
                        (
                            new[] {
                                new SKColor(255, 255, 255, 255),  // bright white
                                new SKColor(230, 230, 230, 240),  // very light grey
                                new SKColor(200, 200, 200, 220),  // light grey
                                new SKColor(180, 180, 180, 200),  // medium grey
                            },
                            new SKColor(255, 255, 255, 100),  // glow start
                            new SKColor(200, 200, 200, 200),  // glow end
                            SKColors.Black                     // background color
                        )
                    }
                };
        }

        /// <summary>
        /// isShowingWarningGlow is raised once the history has looked silent and flat for more than
        /// DEAD_MIC_WARNING_TIME ms, counted from lowAudioStartTime.
        /// </summary>
        private bool isShowingWarningGlow = false;
        private DateTime? lowAudioStartTime = null;
        private const float DEAD_MIC_THRESHOLD = 0.001f;    // Very low average level indicates no mic
        private const float LOW_AUDIO_THRESHOLD = 0.02f;    // Normal low background noise
        private const int DEAD_MIC_WARNING_TIME = 2000;     // Time in ms before showing warning
        private const int AUDIO_SAMPLE_WINDOW = 50;         // Number of samples to average
        /// <summary>
        /// The last AUDIO_SAMPLE_WINDOW smoothed levels, used for the mean and variance test.
        /// </summary>
        private Queue<float> audioHistory = new Queue<float>();

        /// <summary>
        /// Alpha factor from 0 to 1 for the border glow; easing by GLOW_SPEED per frame, a full
        /// change takes ten frames, about 160 ms at the 16 ms timer.
        /// </summary>
        private float warningGlowIntensity = 0f;
        private const float GLOW_SPEED = 0.1f;

        // Define a constant for the warning glow color (amber)
        private static readonly SKColor WARNING_GLOW_COLOR = new SKColor(255, 165, 0); // Amber/gold color

        private static readonly SKColor SUCCESS_GLOW_COLOR = new SKColor(100, 200, 255); // Positive glow color

        /// <summary>
        /// While set, painting leaves the glow intensity to the blink loop and draws the glow in
        /// DISCARD_GLOW_COLOR.
        /// </summary>
        private bool isShowingDiscardAnimation = false;
        private int discardBlinkCount = 0;
        private const int DISCARD_BLINK_TOTAL = 3;
        private const int DISCARD_BLINK_DURATION = 50; // ms per blink half-cycle
        private DateTime? discardAnimationStart = null;
        /// <summary>
        /// Colour of the sharp border; the success animation sets it to SUCCESS_GLOW_COLOR, which
        /// painting also tests when picking the glow colour.
        /// </summary>
        private SKColor currentBorderColor;
        private static readonly SKColor NORMAL_BORDER_COLOR = new SKColor(200, 200, 200, 200);
        // Use the same color for discard as warning
        private static readonly SKColor DISCARD_GLOW_COLOR = WARNING_GLOW_COLOR;

        /// <summary>
        /// While set, painting does not ease the glow intensity, so it stays at the value the
        /// success animation gave it.
        /// </summary>
        private bool isShowingSuccessAnimation = false;
        private const int FADE_IN_DURATION = 180;
        private const int FADE_OUT_DURATION = 250; // ~15 frames at 16ms
        /// <summary>
        /// Both fades move opacity in this many steps: twelve waits of 15 ms to fade in and twelve
        /// of 20 ms to fade out.
        /// </summary>
        private const int FADE_STEPS = 12;         // Number of steps for smoother transitions
        /// <summary>
        /// Set during either fade; FadeOutAndHide returns at once while it is set, so a fade-out
        /// asked for during a fade-in does nothing.
        /// </summary>
        private bool isFading = false;              // Track if we're currently fading

        private System.ComponentModel.IContainer components = null;

        public WaveFormWindow()
        {
            InitializeComponent();

            // Set up initial formatting
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.Size = new Size(WINDOW_WIDTH, WINDOW_HEIGHT);
            this.BackColor = Color.Black;
            this.TransparencyKey = Color.Magenta; // Special case for rounded corners
            // Show and FadeOutAndHide later set opacity themselves, ending at 0.75.
            this.Opacity = 0.85; // Add overall transparency (0.0 to 1.0)
            this.DoubleBuffered = true;

            // Create rounded corner region
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                // Two half circles of diameter WINDOW_HEIGHT, the left from 90 to 270 degrees and
                // the right from 270 onward; CloseFigure joins them with straight top and bottom
                // edges, giving a pill shape.
                path.AddArc(0, 0, WINDOW_HEIGHT, WINDOW_HEIGHT, 90, 180);
                path.AddArc(WINDOW_WIDTH - WINDOW_HEIGHT, 0, WINDOW_HEIGHT, WINDOW_HEIGHT, 270, 180);
                path.CloseFigure();

                this.Region = new Region(path);
            }

            // Setup SkiaSharp view
            skiaView = new SKControl
            {
                Dock = DockStyle.Fill
            };
            skiaView.PaintSurface += SkiaView_PaintSurface;
            // Mouse events land on the SKControl that fills the form, so they are passed to the
            // form's overrides to make dragging work.
            skiaView.MouseDown += (s, e) => OnMouseDown(e);
            skiaView.MouseMove += (s, e) => OnMouseMove(e);
            skiaView.MouseUp += (s, e) => OnMouseUp(e);
            this.Controls.Add(skiaView);

            // Setup animation timer
            animationTimer = new System.Windows.Forms.Timer();
            animationTimer.Interval = 16; // ~60 FPS
            // Each tick invalidates the view, so the glow easing in painting moves on even when no
            // levels arrive.
            animationTimer.Tick += (s, e) => skiaView.Invalidate();
            animationTimer.Start();

            // Initialize audio levels
            for (int i = 0; i < BAR_COUNT; i++)
            {
                // Starting full lets UpdateAudioLevel take its shift-and-smooth path from the very
                // first sample.
                audioLevels.Enqueue(0);
            }

            // Initialize the current border color
            currentBorderColor = NORMAL_BORDER_COLOR;
        }

        public void SetTheme(VisualizerTheme theme)
        {
            currentTheme = theme;
            // The SkiaSharp view fills the form and clears to the theme's own background, which is
            // black for both themes.
            this.BackColor = theme == VisualizerTheme.Monochrome ? Color.White : Color.Black;
            this.Invalidate();
        }

        public void UpdateAudioLevel(float level)
        {
            // For the first sample, initialize the history with this level
            if (audioHistory.Count == 0)
            {
                // The first sample fills the whole history, so mean and variance start from that
                // level rather than from zeros.
                for (int i = 0; i < AUDIO_SAMPLE_WINDOW; i++)
                {
                    audioHistory.Enqueue(level);
                }
            }

            // The queue is full after construction and after reset, and each pass here removes one
            // level before adding one, so this branch runs on every call.
            if (audioLevels.Count >= BAR_COUNT)
            {
                // The dropped value is the oldest bar, so the new bar blends with the level from
                // BAR_COUNT updates ago: old 0.2 and input 0.5 give 0.5 * 1.2 = 0.6, then 0.2 *
                // 0.4 + 0.6 * 0.6 = 0.44.
                float oldLevel = audioLevels.Dequeue();
                // Amplify the input level by 1.2x (20% increase) while still smoothing
                level = level * 1.2f;
                level = oldLevel * 0.4f + level * 0.6f;

                // Update audio history
                audioHistory.Enqueue(level);
                if (audioHistory.Count > AUDIO_SAMPLE_WINDOW)
                {
                    audioHistory.Dequeue();
                }

                // Calculate audio statistics
                float sum = 0;
                float sumSq = 0;
                foreach (float sample in audioHistory)
                {
                    sum += sample;
                    sumSq += sample * sample;
                }

                float mean = sum / audioHistory.Count;
                // Population variance as the mean of squares minus the square of the mean; float
                // rounding can make it slightly negative for a flat history, which still passes
                // the test below.
                float variance = (sumSq / audioHistory.Count) - (mean * mean);

                // Both near-silence and near-stillness are needed: fifty samples of 0.0005
                // qualify, but forty-nine zeros and one 0.025 give the same mean 0.0005 with
                // variance about 1.2e-5 and fail.
                bool isDeadMic = mean < DEAD_MIC_THRESHOLD && variance < 1.0000001e-06f;

                if (isDeadMic)
                {
                    // Start or continue tracking the dead mic period
                    if (!lowAudioStartTime.HasValue)
                    {
                        // The first dead reading only records the time; the glow rises on a later
                        // call made more than 2000 ms after it, so it needs samples to keep
                        // arriving.
                        lowAudioStartTime = DateTime.Now;
                    }
                    else if ((DateTime.Now - lowAudioStartTime.Value).TotalMilliseconds > DEAD_MIC_WARNING_TIME)
                    {
                        // Show amber warning glow after sustained dead mic
                        isShowingWarningGlow = true;
                    }
                }
                else
                {
                    // Any live reading cancels both the timing and the warning at once.
                    lowAudioStartTime = null;
                    isShowingWarningGlow = false;
                }
            }
            audioLevels.Enqueue(level);
            this.Invalidate();
        }

        /// <summary>
        /// The window's whole drawing, run on every repaint of the SkiaSharp view: the level bars
        /// with their glow, the pill's border, and the warning, discard or success glow.
        /// </summary>
        private void SkiaView_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            var theme = ThemeColors.Themes[currentTheme];
            SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear(theme.backgroundColor);

            float width = e.Info.Width;
            float height = e.Info.Height;

            // The discard and success animations set the intensity themselves. Otherwise it moves
            // one step a frame toward full while the mic seems dead, and back toward none.
            if (!isShowingDiscardAnimation && !isShowingSuccessAnimation)
            {
                float target = isShowingWarningGlow ? 1f : 0f;
                // The step is clamped to plus or minus GLOW_SPEED, so from 0 toward 1 the
                // intensity goes 0.1, 0.2 and so on, reaching 1 after about ten frames.
                warningGlowIntensity += Math.Max(-GLOW_SPEED, Math.Min(GLOW_SPEED, target - warningGlowIntensity));
            }

            // The bars share the area inside the margin, scaled and centred, one slot each; the
            // oldest level is drawn on the left.
            float contentWidth = (width - 2 * MARGIN) * CONTENT_SCALE;
            float contentHeight = (height - 2 * MARGIN) * CONTENT_SCALE;
            float left = (width - contentWidth) / 2;
            float top = (height - contentHeight) / 2;
            float slotWidth = contentWidth / BAR_COUNT;
            // Each bar fills 60% of its slot, centred: with a 157 px content width a slot is about
            // 3.9 px and a bar about 2.4 px.
            float barWidth = slotWidth * 0.6f;
            var gradientStart = new SKPoint(0, top);
            var gradientEnd = new SKPoint(0, top + contentHeight);

            using (var outerGlowPaint = new SKPaint { IsAntialias = true })
            using (var innerGlowPaint = new SKPaint { IsAntialias = true })
            using (var barPaint = new SKPaint { IsAntialias = true })
            {
                var glowColors = new[] { theme.glowStart, theme.glowEnd };
                outerGlowPaint.Shader = SKShader.CreateLinearGradient(gradientStart, gradientEnd, glowColors, null, SKShaderTileMode.Clamp);
                // With a shader set, only this colour's alpha counts, scaling the opacity of the
                // gradient.
                outerGlowPaint.Color = SKColors.White.WithAlpha((byte)(255 * OUTER_GLOW_OPACITY));
                // The blur sigma scales with the slot width, so the outer halo spreads about one
                // slot and the inner glow half that.
                outerGlowPaint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, slotWidth);
                innerGlowPaint.Shader = SKShader.CreateLinearGradient(gradientStart, gradientEnd, glowColors, null, SKShaderTileMode.Clamp);
                innerGlowPaint.Color = SKColors.White.WithAlpha((byte)(255 * INNER_GLOW_OPACITY));
                innerGlowPaint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, slotWidth / 2);
                barPaint.Shader = SKShader.CreateLinearGradient(gradientStart, gradientEnd, theme.barGradient, null, SKShaderTileMode.Clamp);
                barPaint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, SMOOTHING);

                int index = 0;
                foreach (float level in audioLevels)
                {
                    float barHeight = Math.Min(1f, Math.Max(0f, level)) * contentHeight;
                    // x is worked out and index advanced before the skip, so a hidden bar keeps
                    // its slot and later bars do not shift left.
                    float x = left + index * slotWidth + (slotWidth - barWidth) / 2;
                    index++;
                    // Bars under half a pixel tall are not drawn, leaving silent slots empty.
                    if (barHeight < 0.5f)
                    {
                        continue;
                    }
                    // Bars grow up and down from the vertical centre of the surface, which is also
                    // the centre of the content box.
                    var bar = new SKRect(x, (height - barHeight) / 2, x + barWidth, (height + barHeight) / 2);
                    float radius = barWidth / 2;
                    // Drawn as halo, inner glow, then sharp bar, so the bar sits on top; the halo
                    // rectangle is grown by half a slot on each side.
                    canvas.DrawRoundRect(SKRect.Inflate(bar, slotWidth / 2, slotWidth / 2), radius, radius, outerGlowPaint);
                    canvas.DrawRoundRect(bar, radius, radius, innerGlowPaint);
                    canvas.DrawRoundRect(bar, radius, radius, barPaint);
                }
            }

            // The border follows the pill BORDER_OFFSET inside the window's edge, with a blurred
            // copy beneath the sharp line.
            var pill = new SKRect(BORDER_OFFSET, BORDER_OFFSET, width - BORDER_OFFSET, height - BORDER_OFFSET);
            // A radius of half the height makes the ends full semicircles, matching the window's
            // region.
            float pillRadius = pill.Height / 2;
            using (var borderPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = BORDER_WIDTH })
            {
                if (warningGlowIntensity > 0)
                {
                    // A discard in progress gives amber, a border already set to the success
                    // colour gives that colour, and anything else gives the dead-mic amber.
                    SKColor glowColor = isShowingDiscardAnimation ? DISCARD_GLOW_COLOR :
                                        currentBorderColor == SUCCESS_GLOW_COLOR ? currentBorderColor :
                                        WARNING_GLOW_COLOR;
                    // The glow's alpha follows warningGlowIntensity so it fades with it; the
                    // stroke width is put back afterwards for the normal border.
                    borderPaint.Color = glowColor.WithAlpha((byte)(255 * warningGlowIntensity));
                    borderPaint.StrokeWidth = BORDER_GLOW;
                    borderPaint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, BORDER_GLOW / 2);
                    canvas.DrawRoundRect(pill, pillRadius, pillRadius, borderPaint);
                    borderPaint.StrokeWidth = BORDER_WIDTH;
                }

                borderPaint.Color = currentBorderColor;
                borderPaint.MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, BORDER_GLOW / 2);
                canvas.DrawRoundRect(pill, pillRadius, pillRadius, borderPaint);
                // Clearing the blur makes this second pass the crisp line over the blurred first
                // one.
                borderPaint.MaskFilter = null;
                canvas.DrawRoundRect(pill, pillRadius, pillRadius, borderPaint);
            }
        }

        // Override OnMouseDown to ensure it's properly hooked up
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                isDragging = true;
                // The grab point is in client coordinates of the view, which fills the form from
                // its top-left corner.
                dragStartPosition = new Point(e.X, e.Y);
                this.Capture = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (isDragging)
            {
                Point currentScreenPos = this.PointToScreen(new Point(e.X, e.Y));
                // The new location is the pointer's screen position minus the grab offset, so the
                // grabbed point stays under the cursor.
                Location = new Point(
                    currentScreenPos.X - dragStartPosition.X,
                    currentScreenPos.Y - dragStartPosition.Y
                );
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left)
            {
                isDragging = false;
                this.Capture = false;
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000000; // WS_EX_NOACTIVATE flag prevents taking focus
                return cp;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // The timer stops and is disposed on each closing request, after the base handlers
            // have run.
            animationTimer.Stop();
            animationTimer.Dispose();
        }

        public void ResetWarningState()
        {
            // The history is refilled with zeros rather than left empty, so UpdateAudioLevel's
            // first-sample fill does not run and the dead-mic test starts from silence.
            lowAudioStartTime = null;
            isShowingWarningGlow = false;
            isShowingDiscardAnimation = false;
            warningGlowIntensity = 0f;
            currentBorderColor = NORMAL_BORDER_COLOR;
            discardBlinkCount = 0;
            discardAnimationStart = null;
            audioHistory.Clear();
            audioLevels.Clear();
            // Reinitialize with zero levels
            for (int i = 0; i < AUDIO_SAMPLE_WINDOW; i++)
            {
                audioHistory.Enqueue(0);
            }
            for (int i = 0; i < BAR_COUNT; i++)
            {
                audioLevels.Enqueue(0);
            }
            this.Invalidate();
        }

        /// <summary>
        /// Each blink shows full glow, then none, for DISCARD_BLINK_DURATION ms each, so three
        /// blinks take at least 300 ms before the fade-out starts; the flag stops painting from
        /// easing the intensity in between.
        /// </summary>
        public async Task ShowDiscardAnimationAndClose()
        {
            isShowingDiscardAnimation = true;
            discardBlinkCount = 0;
            discardAnimationStart = DateTime.Now;

            // Blink the warning glow 3 times
            for (int i = 0; i < DISCARD_BLINK_TOTAL; i++)
            {
                warningGlowIntensity = 1.0f;
                this.Invalidate();
                await Task.Delay(DISCARD_BLINK_DURATION);

                warningGlowIntensity = 0f;
                this.Invalidate();
                await Task.Delay(DISCARD_BLINK_DURATION);

                discardBlinkCount++;
            }

            await FadeOutAndHide();
        }

        /// <summary>
        /// Clearing the discard and warning flags first makes painting draw the glow in the success
        /// colour at full intensity.
        /// </summary>
        public async Task ShowSuccessAnimationAndClose()
        {
            // Skip any other animations if they're running
            isShowingDiscardAnimation = false;
            isShowingWarningGlow = false;

            isShowingSuccessAnimation = true;
            warningGlowIntensity = 1.0f; // Full intensity for the glow
            currentBorderColor = SUCCESS_GLOW_COLOR;
            this.Invalidate();

            // Hold for a moment then fade out
            await Task.Delay(100); // Short delay before starting fade

            // Once the flag drops, painting eases the intensity toward zero, since the warning is
            // off, so the glow fades over about ten frames while the window fades out.
            isShowingSuccessAnimation = false;
            await FadeOutAndHide();
        }

        /// <summary>
        /// Declared without override, this hides Form.Show, so it runs only when called through a
        /// WaveFormWindow reference, and as async void it cannot be awaited; opacity climbs 0.0625
        /// per step over twelve steps to 0.75.
        /// </summary>
        public async void Show()
        {
            this.Opacity = 0;
            base.Show();

            isFading = true;
            double opacityStep = 0.75 / FADE_STEPS; // Fade to 0.75 opacity

            for (int i = 0; i < FADE_STEPS; i++)
            {
                this.Opacity = Math.Min(0.75, (i + 1) * opacityStep);
                await Task.Delay(15);
            }

            isFading = false;
        }

        /// <summary>
        /// Returns at once if the window is hidden or already fading.
        /// </summary>
        public async Task FadeOutAndHide()
        {
            if (!this.Visible || isFading) return;

            isFading = true;
            // A fixed twelfth of the starting opacity, so twelve steps bring it to about 0: from
            // 0.75 each step removes 0.0625, about every 20 ms, and then the window hides and
            // opacity goes back to 0.75.
            double opacityStep = this.Opacity / FADE_STEPS;

            for (int i = 0; i < FADE_STEPS; i++)
            {
                this.Opacity = Math.Max(0, this.Opacity - opacityStep);
                await Task.Delay(20);
            }

            this.Hide();
            this.Opacity = 0.75;
            isFading = false;
        }

        private void WaveFormWindow_Load(object sender, EventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The 200 by 60 client size set here is replaced by the constructor's Size right after
        /// this call.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(200, 60);
            this.ControlBox = false;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WaveFormWindow";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.TopMost = true;
            this.Load += new EventHandler(this.WaveFormWindow_Load);
            this.ResumeLayout(false);
        }
    }
}
