/*
 * Window that shows the given image at the image's size and closes itself after a single
 * two-second timer.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using System.Timers;

namespace milador.evvodor.controls
{
    /// <summary>
    /// Interaction logic for SplashScreen.xaml
    /// </summary>
    public partial class SplashScreen : Window
    {
        #region members

        private Timer _timer;
        #endregion

        public SplashScreen(BitmapImage image)
        {
            InitializeComponent();
            SplashScreenImage.Source = image;
            Width = image.Width;
            Height = image.Height;
            _timer = new Timer();
            _timer.Interval = 2000;
            // With AutoReset false, Elapsed fires only once.
            _timer.AutoReset = false;
            _timer.Elapsed += _timer_Elapsed;
            _timer.Enabled = true;
            _timer.Start();

        }

        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _timer.Stop();
            _timer.Close();
            // The timer raises Elapsed off the UI thread, so Close is run through the window's
            // Dispatcher.
            Dispatcher.Invoke(() => Close());
        }
    }
}
