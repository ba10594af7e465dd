/*
 * Shows a splash window that animates its content in and then hands control back to the caller.
 * The constructor stores the callback and defers work to Loaded. There, fade, scale and
 * progress-bar animations start together, and a 2000 ms dispatcher timer invokes the callback once
 * and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ValvoDex.Views
{
    public partial class SplashWindow : Window
    {
        private readonly Action _onDone;
        /// <summary>
        /// Set on the first tick so the callback and Close run at most once.
        /// </summary>
        private bool _fired;

        public SplashWindow(Action onDone)
        {
            InitializeComponent();
            _onDone = onDone;
            // Waiting for Loaded starts the animations when the window appears, not at
            // construction.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var dur = TimeSpan.FromMilliseconds(550);

            // Fade-in
            ContentPanel.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, dur) { EasingFunction = ease });

            // Scale-up
            ContentScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(650)) { EasingFunction = ease });
            ContentScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(650)) { EasingFunction = ease });

            // Progress bar fills the 412px track
            Bar.BeginAnimation(Border.WidthProperty,
                new DoubleAnimation(0, 412, TimeSpan.FromMilliseconds(1650))
                    { EasingFunction = ease });

            // Run the callback once and close after the delay
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
            timer.Tick += (_, _) =>
            {
                // The 2000 ms delay outlasts the 1650 ms bar fill, so the bar reaches full width
                // before closing.
                timer.Stop();
                if (_fired) return;
                _fired = true;
                // The callback runs before Close, while the splash is still open.
                _onDone();
                Close();
            };
            timer.Start();
        }
    }
}
