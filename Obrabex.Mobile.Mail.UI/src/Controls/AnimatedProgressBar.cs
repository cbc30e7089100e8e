/*
 * Animates the bar toward each new AnimatedProgress value rather than setting Progress directly.
 * Each change cancels any running animation and starts a new linear one, so only the latest target
 * is pursued.
 */
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{

    public class AnimatedProgressBar : ProgressBar
    {
        #region PROPERTIES

        public static readonly BindableProperty AnimatedProgressProperty =
            BindableProperty.Create(
                nameof(AnimatedProgress),
                typeof(double),
                typeof(ProgressBar),
                0d,
                propertyChanged: (b, _, n) => ProgressBarProgressChanged((ProgressBar)b, (double)n),
                defaultBindingMode: BindingMode.OneWay);

        public double AnimatedProgress
        {
            get => (double)GetValue(AnimatedProgressProperty);
            set => SetValue(AnimatedProgressProperty, value);
        }

        #endregion

        #region METHODS

        #region PRIVATE STATIC

        private static void ProgressBarProgressChanged(ProgressBar progressBar, double progress)
        {
            // Stops an earlier ProgressTo before starting the next, so two animations never
            // compete over Progress.
            progressBar.CancelAnimations();
            // Exactly 0 or 1 get a 0 ms duration and jump at once; any other value, such as 0.5,
            // takes 4000 ms.
            progressBar.ProgressTo(progress, progress == 0 || progress == 1 ? (uint)0 : (uint)4000, Easing.Linear);
        }

        #endregion

        #endregion
    }
}
