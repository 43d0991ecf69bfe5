/*
 * Shows a splash card with a staged intro animation, a progress bar and a version label, and gives
 * startup code awaitable helpers. Step sizes the bar as a fraction of its parent's width.
 * RenderedAsync waits until the dispatcher is idle. MinimumElapsedAsync waits out the rest of a
 * 1.5 second minimum counted from construction. CloseSmoothlyAsync fades and grows the card before
 * closing. When Motion.Enabled is false, the animations and the minimum wait are both skipped.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PelbeVan.App.Infrastructure;

namespace PelbeVan.App.Views;

public partial class SplashWindow : Window
{
    internal double Progress { get; private set; }
    public static readonly TimeSpan MinimumShown = TimeSpan.FromMilliseconds(1500);
    private readonly DateTime _shownAt = DateTime.UtcNow;

    public SplashWindow()
    {
        InitializeComponent();
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // Shows major.minor.build, e.g. 1.4.2, and drops the revision; the label is empty when
        // there is no version.
        Version.Text = v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
        Loaded += (_, _) => PlayIntro();
    }

    private void PlayIntro()
    {
        // Without motion, elements jump straight to the end values the animations would have
        // reached.
        if (!Motion.Enabled)
        {
            Logo.Opacity = Wordmark.Opacity = Tagline.Opacity = 1;
            LogoScale.ScaleX = LogoScale.ScaleY = 1;
            WordmarkShift.Y = 0;
            return;
        }
        // The logo starts at once, the wordmark after 150 ms and the tagline after 280 ms, so the
        // three fade in one after another.
        Animate(Logo,        UIElement.OpacityProperty,     0,   1,    0, 300);
        Animate(LogoScale,   ScaleTransform.ScaleXProperty, 0.9, 1,  0, 300);
        Animate(LogoScale,   ScaleTransform.ScaleYProperty, 0.9, 1,  0, 300);
        Animate(Wordmark,    OpacityProperty,            0,   1,   150, 300);
        Animate(WordmarkShift, TranslateTransform.YProperty, 10,  0,  150, 300, Motion.Ease);
        Animate(Tagline,     OpacityProperty,            0,   1,   280, 300);
    }

    private static void Animate(IAnimatable target, DependencyProperty p,
        double from, double to, int delayMs, int ms, IEasingFunction? ease = null)
    {
        // HoldEnd keeps the end value once the animation finishes, so faded-in elements stay
        // visible.
        var a = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms))
        {
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            EasingFunction = ease ?? Motion.Ease,
            FillBehavior = FillBehavior.HoldEnd,
        };
        target.BeginAnimation(p, a);
    }

    public void Step(double progress, string text)
    {
        Progress = Math.Clamp(progress, 0, 1);
        StepText.Text = text;
        // The target width is the parent's actual width times progress, e.g. 400 × 0.25 = 100;
        // before layout the parent width is 0, so the width is 0.
        var targetWidth = Math.Max(0, Bar.Parent is FrameworkElement p ? p.ActualWidth : 0)
                          * Progress;
        if (Motion.Enabled && IsLoaded)
            Bar.BeginAnimation(FrameworkElement.WidthProperty,
                new DoubleAnimation(targetWidth, TimeSpan.FromMilliseconds(380))
                {
                    EasingFunction = Motion.Ease
                });
        else
        {
            // The running animation is cleared first because a held animation would otherwise
            // override the local Width set next.
            Bar.BeginAnimation(FrameworkElement.WidthProperty, null);
            Bar.Width = targetWidth;
        }
    }

    public Task RenderedAsync() =>
        Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle).Task;

    public Task MinimumElapsedAsync()
    {
        // For example, 600 ms after construction, 900 ms remain to wait.
        var remaining = MinimumShown - (DateTime.UtcNow - _shownAt);
        return remaining > TimeSpan.Zero && Motion.Enabled
            ? Task.Delay(remaining)
            : Task.CompletedTask;
    }

    public async Task CloseSmoothlyAsync()
    {
        if (Motion.Enabled)
        {
            var exit = TimeSpan.FromMilliseconds(270);
            Animate(Card,      OpacityProperty,             1,    0,    0, 260);
            Animate(CardScale, ScaleTransform.ScaleXProperty, 1,   1.04, 0, 260);
            Animate(CardScale, ScaleTransform.ScaleYProperty, 1,   1.04, 0, 260);
            // The 270 ms wait outlasts the 260 ms animations, so Close runs after the card has
            // fully faded.
            await Task.Delay(exit);
        }

        Close();
    }
}
