/*
 * Builds three reusable WPF pieces styled from Th: an on/off switch row, a push button with hover
 * and press animations, and a progress panel. Toggle and Btn are Borders that build their child
 * trees in their constructors and handle their own mouse events, marking presses as handled.
 * ProgressView is a plain class whose Root panel is placed by the caller. Its fill bar and labels
 * move only through Report and Finish.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Lanberex
{
    /// <summary>
    /// Assigning Value directly changes no visuals; only Set keeps the field, track color and knob
    /// position in step.
    /// </summary>
    internal class Toggle : Border
    {
        public bool Value;
        private readonly Border track;
        private readonly Ellipse knob;
        /// <summary>
        /// The knob slides through this transform: X 0 is off and 16 is on. With a 38-wide track
        /// and a 3 px left margin, a 16-wide knob at X 16 spans 19 to 35, leaving 3 px on the
        /// right.
        /// </summary>
        private readonly TranslateTransform knobT = new TranslateTransform();

        public Toggle(string title, string sub, bool v)
        {
            Cursor = Cursors.Hand;
            Background = Th.Glass;
            BorderBrush = Th.Stroke;
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(18);
            Padding = new Thickness(16, 11, 16, 11);
            MouseEnter += (s, e) => { BorderBrush = Th.StrokeHi; };
            MouseLeave += (s, e) => { BorderBrush = Th.Stroke; };
            // The switch flips on release. Handling the press as well keeps parent elements from
            // also reacting to the click.
            MouseLeftButtonUp += (s, e) => { e.Handled = true; Set(!Value, true); };
            MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            DockPanel dp = new DockPanel();
            track = new Border { Width = 38, Height = 22, CornerRadius = new CornerRadius(11),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            knob = new Ellipse { Width = 16, Height = 16, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(3, 0, 0, 0), RenderTransform = knobT };
            track.Child = knob;
            DockPanel.SetDock(track, Dock.Right);
            dp.Children.Add(track);
            StackPanel sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(Th.T(title, 12.5, Th.Text, Th.Body6));
            if (sub != null) sp.Children.Add(Th.T(sub, 11, Th.Muted, Th.Body5));
            dp.Children.Add(sp);
            Child = dp;
            // The initial value is applied without animation, so the knob starts in place rather
            // than sliding in when the control is built.
            Set(v, false);
        }

        private void Set(bool v, bool anim)
        {
            Value = v;
            track.Background = v ? Th.Accent(45) : Th.B("#1AFFFFFF");
            knob.Fill = v ? Brushes.White : Th.B("#CFD1D8");
            // The click path animates the knob over 260 ms, while the constructor path jumps
            // straight to the final position.
            if (anim) Th.Anim(knobT, TranslateTransform.XProperty, v ? 16 : 0, 260);
            else knobT.X = v ? 16 : 0;
        }
    }

    internal class Btn : Border
    {
        public Action Click;
        /// <summary>
        /// Write-only. When false, the button drops to 0.6 opacity and skips hover effects, the
        /// press shrink and Click. Leaving or releasing still resets the scale, so a button
        /// disabled mid-press does not stay shrunk.
        /// </summary>
        public bool On { set { enabled = value; Opacity = value ? 1 : 0.6; Cursor = value ? Cursors.Hand : Cursors.Arrow; } }
        private readonly TextBlock label;
        private bool enabled = true;

        public Btn(string text, string style)
        {
            CornerRadius = new CornerRadius(14);
            Padding = new Thickness(28, 0, 28, 0);
            Height = 46;
            MinWidth = 120;
            Cursor = Cursors.Hand;
            RenderTransformOrigin = new Point(.5, .5);
            RenderTransform = new ScaleTransform(1, 1);
            // Muted text applies to every style other than "primary" and "danger". Any other style
            // string gets the glass background with a thin stroke.
            Brush fg = Th.Muted;
            if (style == "primary")
            {
                Background = Th.Accent(45);
                fg = Th.OnAccent;
                Effect = new DropShadowEffect { Color = Th.A1, BlurRadius = 30, ShadowDepth = 6, Direction = 270, Opacity = .32 };
            }
            else if (style == "danger")
            {
                Background = Th.Danger();
                fg = Brushes.White;
                Effect = new DropShadowEffect { Color = Th.C("#FF4D6A"), BlurRadius = 28, ShadowDepth = 6, Direction = 270, Opacity = .3 };
            }
            else { Background = Th.Glass; BorderBrush = Th.Stroke; BorderThickness = new Thickness(1); }
            label = Th.T(text, 13, fg, Th.Body7);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.HorizontalAlignment = HorizontalAlignment.Center;
            Child = label;
            // Only "ghost" swaps text and border colors on hover. Other styles animate their
            // shadow opacity up to .55, and back to .32 when the mouse leaves.
            bool ghost = style == "ghost";
            MouseEnter += (s, e) =>
            {
                if (!enabled) return;
                if (ghost) { label.Foreground = Th.Text; BorderBrush = Th.StrokeHi; }
                else Th.Anim(Effect, DropShadowEffect.OpacityProperty, .55, 200);
            };
            MouseLeave += (s, e) =>
            {
                if (ghost) { label.Foreground = Th.Muted; BorderBrush = Th.Stroke; }
                else Th.Anim(Effect, DropShadowEffect.OpacityProperty, .32, 250);
                Th.Anim(RenderTransform, ScaleTransform.ScaleXProperty, 1, 150);
                Th.Anim(RenderTransform, ScaleTransform.ScaleYProperty, 1, 150);
            };
            MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                // A press shrinks the button to 98% in 80 ms. The leave and release handlers
                // restore it to full size in 150 ms.
                if (enabled) { Th.Anim(RenderTransform, ScaleTransform.ScaleXProperty, .98, 80); Th.Anim(RenderTransform, ScaleTransform.ScaleYProperty, .98, 80); }
            };
            MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                Th.Anim(RenderTransform, ScaleTransform.ScaleXProperty, 1, 150);
                Th.Anim(RenderTransform, ScaleTransform.ScaleYProperty, 1, 150);
                // Click runs on release, only while enabled and only if a handler has been
                // assigned.
                if (enabled && Click != null) Click();
            };
        }
    }

    internal class ProgressView
    {
        public readonly StackPanel Root;
        private readonly TextBlock step, hint, pct;
        /// <summary>
        /// ScaleX starts at 0, so the bar is empty until the first Report.
        /// </summary>
        private readonly ScaleTransform fillT = new ScaleTransform(0, 1);

        public ProgressView(string title)
        {
            Root = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var head = Th.T(title, 21, Th.Text, Th.Display);
            head.LineHeight = 29;
            Root.Children.Add(head);
            step = Th.T("", 12.5, Th.Muted, Th.Body5);
            step.Margin = new Thickness(0, 10, 0, 0);
            Root.Children.Add(step);
            // The fill spans the whole track and is scaled from its left edge, so its width
            // follows the fraction before the track has been measured.
            var track = new Border { Height = 10, CornerRadius = new CornerRadius(5), Background = Th.Glass,
                BorderBrush = Th.Stroke, BorderThickness = new Thickness(1), Margin = new Thickness(0, 22, 0, 10) };
            track.Child = new Border { CornerRadius = new CornerRadius(4), Background = Th.Accent(),
                RenderTransformOrigin = new Point(0, .5), RenderTransform = fillT };
            Root.Children.Add(track);
            DockPanel row = new DockPanel();
            pct = Th.T("0%", 11, Th.Text, Th.Body7);
            DockPanel.SetDock(pct, Dock.Right);
            row.Children.Add(pct);
            hint = Th.T("", 11, Th.Muted, Th.Body5);
            row.Children.Add(hint);
            Root.Children.Add(row);
        }

        /// <summary>
        /// Called from the worker thread as Core.Progress; the controls are updated on Root's
        /// dispatcher.
        /// </summary>
        public void Report(string line, double fraction, string hint)
        {
            Root.Dispatcher.BeginInvoke(new Action(() =>
            {
                step.Text = line;
                this.hint.Text = hint;
                // The fraction is expected as 0 to 1 and drives both the label and the bar. For
                // example, 0.347 becomes 34.7, shown as "35%", and the bar animates to 34.7% of
                // the track width.
                pct.Text = Math.Round(fraction * 100) + "%";
                Th.Anim(fillT, ScaleTransform.ScaleXProperty, fraction, 300);
            }));
        }

        /// <summary>
        /// This sets only the bar to full; the percentage and step texts keep their last reported
        /// values. Unlike Report, this touches fillT directly, so it must be called on the UI
        /// thread.
        /// </summary>
        public void Finish()
        {
            Th.Anim(fillT, ScaleTransform.ScaleXProperty, 1, 400);
        }
    }
}
