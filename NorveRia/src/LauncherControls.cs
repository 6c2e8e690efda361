/*
 * Draws a family of custom-painted buttons, a progress bar, and a download-speed readout for an
 * updater window. The base button tracks hover and press state from mouse events and repaints on
 * each change, and each subclass's OnPaint reads those flags and Enabled to pick its colors.
 * BronzeProgress clamps its value to 0–100 and fills a gradient in proportion to it. DownloadRate
 * is fed cumulative byte counts with timestamps, keeps an exponentially smoothed rate between
 * calls, and its static helpers format speed and remaining time as Spanish text. Two small records
 * hold string settings.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace NorveRia
{
    /// <summary>
    /// Plain mutable holder with public fields and no validation, so either field may be null.
    /// </summary>
    internal sealed class ClientConfig
    {
        public string baseUrl;
        public string tlsPublicKeySha256;
    }

    internal sealed class Preferences
    {
        public string gameRoot;
    }

    /// <summary>
    /// Subclasses override OnPaint without calling base.OnPaint, so all visible drawing is theirs;
    /// these handlers only keep hovered and pressed current and invalidate so the next paint
    /// reflects them.
    /// </summary>
    internal class LauncherButton : Button
    {
        protected bool hovered;
        protected bool pressed;

        public LauncherButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            UseVisualStyleBackColor = false;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        /// <summary>
        /// Clears pressed as well, so a press that is dragged off the control stops drawing as
        /// pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            hovered = false;
            pressed = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            pressed = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Repaints because every subclass chooses its colors by Enabled.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e)
        {
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
            base.OnEnabledChanged(e);
        }

        /// <summary>
        /// Text is inset 8 pixels on each side, and Math.Max keeps the width positive on tiny
        /// buttons: a width of 10 gives 1 rather than -6. The focus rectangle sits 5 pixels in,
        /// uses the text color, and appears only when keyboard cues are shown.
        /// </summary>
        protected void Caption(Graphics g, Color color)
        {
            TextRenderer.DrawText(g, Text, Font, new Rectangle(8, 0, Math.Max(1, Width - 16), Height), color, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            if (Focused && ShowFocusCues)
            {
                ControlPaint.DrawFocusRectangle(g, new Rectangle(5, 5, Math.Max(1, Width - 10), Math.Max(1, Height - 10)), color, Color.Transparent);
            }
        }
    }

    internal sealed class GoldButton : LauncherButton
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            // Hover lightens the top color and press darkens the bottom one. A disabled button
            // ignores both flags. At 90 degrees the gradient runs top to bottom.
            Color high = Enabled ? (hovered ? Color.FromArgb(222, 186, 130) : Color.FromArgb(205, 167, 108)) : Color.FromArgb(66, 56, 42);
            Color low = Enabled ? (pressed ? Color.FromArgb(151, 111, 57) : Color.FromArgb(173, 132, 73)) : Color.FromArgb(44, 39, 31);
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, high, low, 90F))
            {
                e.Graphics.FillRectangle(brush, ClientRectangle);
            }

            using (Pen border = new Pen(Enabled ? Color.FromArgb(227, 193, 144) : Color.FromArgb(102, 85, 61)))
            {
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }

            // Semi-transparent one-pixel highlight 2 pixels inside the top edge, with alpha 105
            // when enabled and 28 when disabled.
            using (Pen glint = new Pen(Enabled ? Color.FromArgb(105, 255, 239, 209) : Color.FromArgb(28, 227, 207, 171)))
            {
                e.Graphics.DrawLine(glint, 2, 2, Width - 3, 2);
            }

            Caption(e.Graphics, Enabled ? Color.FromArgb(31, 25, 17) : Color.FromArgb(199, 184, 159));
        }
    }

    internal sealed class GhostButton : LauncherButton
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            // Hover styling applies only while enabled, and pressed has no effect on this style.
            using (SolidBrush fill = new SolidBrush(hovered && Enabled ? Color.FromArgb(39, 36, 31) : Color.FromArgb(20, 21, 24)))
            {
                e.Graphics.FillRectangle(fill, ClientRectangle);
            }

            using (Pen border = new Pen(hovered && Enabled ? Color.FromArgb(119, 94, 60) : Color.FromArgb(52, 48, 41)))
            {
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }

            Caption(e.Graphics, Enabled ? Color.FromArgb(198, 187, 169) : Color.FromArgb(100, 97, 91));
        }
    }

    internal sealed class ChromeButton : LauncherButton
    {
        /// <summary>
        /// True draws an X with a reddish hover fill. False draws a single horizontal bar. Hover
        /// here does not check Enabled.
        /// </summary>
        internal bool CloseGlyph;

        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush fill = new SolidBrush(hovered ? (CloseGlyph ? Color.FromArgb(99, 45, 38) : Color.FromArgb(52, 45, 34)) : Color.FromArgb(17, 19, 23)))
            {
                e.Graphics.FillRectangle(fill, ClientRectangle);
            }

            float cx = Width / 2F, cy = Height / 2F;
            // Half-length of each stroke is 12% of the width, at least 4. For a width of 46 that
            // gives 5.52. The pen is Width/42 wide, at least 1.
            float arm = Math.Max(4F, Width * 0.12F);
            using (Pen pen = new Pen(hovered ? Color.FromArgb(246, 230, 204) : Color.FromArgb(171, 161, 145), Math.Max(1F, Width / 42F)))
            {
                if (CloseGlyph)
                {
                    e.Graphics.DrawLine(pen, cx - arm, cy - arm, cx + arm, cy + arm);
                    e.Graphics.DrawLine(pen, cx + arm, cy - arm, cx - arm, cy + arm);
                }
                else
                {
                    // The bar sits one pixel below center.
                    e.Graphics.DrawLine(pen, cx - arm, cy + 1, cx + arm, cy + 1);
                }
            }
        }
    }

    internal sealed class BronzeProgress : Control
    {
        private int value;

        public int Value
        {
            get { return value; }
            set
            {
                // Clamps out-of-range input: 150 stores 100 and -5 stores 0. Every set repaints,
                // even when the value is unchanged.
                this.value = Math.Max(0, Math.Min(100, value));
                Invalidate();
            }
        }

        public BronzeProgress()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush track = new SolidBrush(Color.FromArgb(43, 40, 35)))
            {
                e.Graphics.FillRectangle(track, ClientRectangle);
            }

            // For a width of 300 at value 37, the fill is 111 pixels. At 0 nothing is filled, and
            // the Math.Max guards keep the brush rectangle non-empty when Height is 0.
            int w = (int)Math.Round(Width * value / 100.0);
            if (w > 0)
            {
                using (LinearGradientBrush fill = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, w), Math.Max(1, Height)), Color.FromArgb(169, 126, 66), Color.FromArgb(225, 189, 131), 0F))
                {
                    e.Graphics.FillRectangle(fill, 0, 0, w, Height);
                }
            }
        }
    }

    /// <summary>
    /// Callers pass a cumulative received count and a time in seconds. All state carries between
    /// calls until Reset.
    /// </summary>
    internal sealed class DownloadRate
    {
        private bool baseline;
        private long sampledBytes, latestBytes;
        private double sampledAt, lastReceivedAt, smoothedRate;

        internal void Reset()
        {
            baseline = false;
            sampledBytes = latestBytes = 0;
            sampledAt = lastReceivedAt = smoothedRate = 0;
        }

        internal double Sample(long received, double now)
        {
            received = Math.Max(0L, received);
            // The first nonzero count only becomes the baseline and returns 0, so bytes counted
            // before it never show up as speed.
            if (!baseline)
            {
                if (received == 0) return 0;
                baseline = true;
                sampledBytes = latestBytes = received;
                sampledAt = lastReceivedAt = now;
                return 0;
            }
            // A time earlier than the last sample clears all state and starts over.
            if (now < sampledAt)
            {
                Reset();
                return 0;
            }
            // The count never goes backwards, and lastReceivedAt advances only on real growth,
            // which drives the stall check below.
            received = Math.Max(received, latestBytes);
            if (received > latestBytes)
            {
                latestBytes = received;
                lastReceivedAt = now;
            }

            double seconds = now - sampledAt;
            // The rate updates at most every 0.4 seconds, and shorter calls accumulate against
            // sampledAt. With 0.5 seconds the weight is 1−e^−0.25 ≈ 0.221, so an instant rate of 2
            // MB/s over a smoothed 1 MB/s gives about 1.22. A non-positive smoothed value is
            // replaced outright by the instant one.
            if (seconds >= 0.4)
            {
                double instant = (received - sampledBytes) / seconds;
                // Time constant of about two seconds, independent of sample interval.
                smoothedRate = smoothedRate <= 0 ? instant : smoothedRate + (1.0 - Math.Exp(-seconds / 2.0)) * (instant - smoothedRate);
                sampledBytes = received;
                sampledAt = now;
            }
            // After 2.5 seconds with no new bytes this reports 0 but keeps smoothedRate, so
            // reporting resumes from it once data arrives.
            return now - lastReceivedAt < 2.5 ? smoothedRate : 0;
        }

        /// <summary>
        /// Uses binary megabytes with the current culture's separator. For example, 524288 B/s
        /// gives "0.50 MB/s", 3.5 MiB/s gives "3.5 MB/s", and anything under about 10486 B/s gives
        /// "&lt;0.01 MB/s".
        /// </summary>
        internal static string Speed(double bytesPerSecond)
        {
            const double mebibyte = 1024.0 * 1024.0;
            double mebibytes = bytesPerSecond / mebibyte;
            if (mebibytes < 0.01)
                return "<0.01 MB/s";
            return mebibytes.ToString(mebibytes < 1.0 ? "N2" : "N1", CultureInfo.CurrentCulture) + " MB/s";
        }

        /// <summary>
        /// NaN, infinite or negative input returns an empty string. Seconds round up before
        /// splitting: 59.2 becomes 60 and shows "1 min 0 s", and 3725 shows "1 h 2 min". A day or
        /// more is capped to a fixed phrase.
        /// </summary>
        internal static string Remaining(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
                return "";
            if (seconds < 1)
                return "menos de 1 s";
            if (seconds >= 86400)
                return "más de 1 día";
            TimeSpan time = TimeSpan.FromSeconds(Math.Ceiling(seconds));
            if (time.TotalHours >= 1)
                return (int)time.TotalHours + " h " + time.Minutes + " min";
            if (time.TotalMinutes >= 1)
                return time.Minutes + " min " + time.Seconds + " s";
            return time.Seconds + " s";
        }
    }
}
