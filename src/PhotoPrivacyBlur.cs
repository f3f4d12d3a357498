/*
 * Runs a single-instance WPF app whose main window swaps full-page views with a fade: welcome,
 * camera or file pick, box editor, then a result page. The chosen picture passes between views
 * only through the static Session. CameraView stores it with SetWorkingImage, the editor shows
 * BeforePreview and hands its drawn rectangles to Seal, and DoneView reads the previews and
 * SealedImage back. Views move on by calling App.Shell.Navigate with a new instance, so no view
 * keeps state across visits.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using PhotoPrivacyBlur.Services;

namespace PhotoPrivacyBlur
{
public partial class App : System.Windows.Application
{
    /// <summary>
    /// The first instance holds this for the whole process, while a second instance nulls it so
    /// OnExit has nothing to release.
    /// </summary>
    static System.Threading.Mutex? _mutex;
    protected override void OnStartup(StartupEventArgs e)
    {
        // Initial ownership is requested, and createdNew comes back false when another process
        // already holds the Global\ name, which spans user sessions.
        _mutex = new System.Threading.Mutex(true, @"Global\PhotoPrivacyBlur_SingleInstance", out bool createdNew);
        if (!createdNew)
        {
            System.Windows.MessageBox.Show("The application is already running.", "PhotoPrivacyBlur", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            // Clearing the field matters because Shutdown raises OnExit, and calling ReleaseMutex
            // on a mutex this process doesn't own would throw.
            _mutex?.Dispose();
            _mutex = null;
            Shutdown();
            return;
        }
        base.OnStartup(e);
    }
    protected override void OnExit(ExitEventArgs e)
    {
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        base.OnExit(e);
    }
    /// <summary>
    /// Casts the current main window, so it throws if that window isn't a MainWindow.
    /// </summary>
    public static MainWindow Shell => (MainWindow)System.Windows.Application.Current.MainWindow;
}
public partial class MainWindow : System.Windows.Window
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => Navigate(new PhotoPrivacyBlur.Views.WelcomeView());
    }
    public void Navigate(System.Windows.Controls.UserControl view)
    {
        Host.Content = view;
        // Each view starts fully transparent and reaches full opacity after 220 ms, moving fast at
        // first and then slowing.
        var fade = new DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        // The running animation takes precedence over any local Opacity the view sets.
        view.BeginAnimation(OpacityProperty, fade);
    }
    void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Toggles only between Normal and Maximized, so from Minimized it goes to Maximized.
    /// </summary>
    void Maximize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
}
namespace PhotoPrivacyBlur.Views
{
    public partial class CameraView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// There is one camera per view instance, and it is disposed on Unloaded, so each new
        /// CameraView opens a fresh service.
        /// </summary>
        readonly PhotoPrivacyBlur.Services.CameraService _camera = new();
        int _deviceIndex = 0;

        public CameraView()
        {
            InitializeComponent();
            // Both handlers marshal onto the UI thread with Invoke before touching controls: a
            // frame hides the hint, and a failure shows its message.
            _camera.FrameReady += bs => Dispatcher.Invoke(() => { Preview.Source = bs; HintText.Visibility = Visibility.Collapsed; });
            _camera.Failed += msg => Dispatcher.Invoke(() => { HintText.Text = msg; HintText.Visibility = Visibility.Visible; });
            Loaded += (_, _) => _camera.Start(_deviceIndex);
            Unloaded += (_, _) => _camera.Dispose();
        }

        void Capture_Click(object sender, RoutedEventArgs e)
        {
            // A null or empty Mat means no frame has arrived yet, and the user stays here to try
            // again.
            Mat? frame = _camera.Capture();
            if (frame is null || frame.Empty())
            {
                HintText.Text = "No frame yet — give the camera a second.";
                HintText.Visibility = Visibility.Visible;
                return;
            }
            // The camera is stopped before the hand-off so it isn't left running behind the
            // editor.
            _camera.Stop();
            PhotoPrivacyBlur.Services.Session.SetWorkingImage(frame, "camera-photo.png");
            App.Shell.Navigate(new EditorView());
        }

        void Switch_Click(object sender, RoutedEventArgs e)
        {
            // Flips between devices 0 and 1 only, so a third camera is never reached.
            _deviceIndex = _deviceIndex == 0 ? 1 : 0;
            HintText.Text = "Switching camera…";
            HintText.Visibility = Visibility.Visible;
            _camera.SwitchTo(_deviceIndex);
        }

        void File_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Choose a photo", Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.webp|All files|*.*" };
            if (dlg.ShowDialog() != true)
                return;
            // The bytes are read first and then decoded with ImDecode, so the path never goes to
            // OpenCV directly. A file that can't be read or decoded leaves the view as it is.
            Mat img;
            try { img = Cv2.ImDecode(System.IO.File.ReadAllBytes(dlg.FileName), ImreadModes.Color); }
            catch (System.Exception) { return; }
            if (img.Empty())
                return;
            _camera.Stop();
            // Only the file name, not the folder, is kept as the source name for the save dialog's
            // suggestion.
            PhotoPrivacyBlur.Services.Session.SetWorkingImage(img, System.IO.Path.GetFileName(dlg.FileName));
            App.Shell.Navigate(new EditorView());
        }

        void Back_Click(object sender, RoutedEventArgs e)
        {
            _camera.Stop();
            App.Shell.Navigate(new WelcomeView());
        }
    }
}
namespace PhotoPrivacyBlur.Views
{
    public partial class DoneView : System.Windows.Controls.UserControl
    {
        public DoneView()
        {
            InitializeComponent();
            BeforeImg.Source = PhotoPrivacyBlur.Services.Session.BeforePreview;
            AfterImg.Source = PhotoPrivacyBlur.Services.Session.AfterPreview;
            // The redirect waits for Loaded because Navigate(new DoneView()) sets Host.Content
            // after this constructor returns and would overwrite a redirect made here.
            if (PhotoPrivacyBlur.Services.Session.BeforePreview is null || PhotoPrivacyBlur.Services.Session.AfterPreview is null)
                Loaded += (_, _) => App.Shell.Navigate(new WelcomeView());
        }

        void Save_Click(object sender, RoutedEventArgs e)
        {
            if (PhotoPrivacyBlur.Services.Session.SealedImage is null) return;
            // For example, "camera-photo.png" becomes "camera-photo" and the suggested name
            // "camera-photo-protected.png".
            string baseName = Path.GetFileNameWithoutExtension(PhotoPrivacyBlur.Services.Session.SourceName);
            var dlg = new SaveFileDialog { Title = "Save your protected photo", FileName = baseName + "-protected.png", Filter = "PNG image|*.png|JPEG image|*.jpg" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // ImWrite picks the encoder from the chosen extension. A false return means
                // nothing was written, and exceptions are caught below.
                bool ok = Cv2.ImWrite(dlg.FileName, PhotoPrivacyBlur.Services.Session.SealedImage);
                BadgeText.Text = ok
                    ? "✅  Saved! The detail under the blur is gone for good."
                    : "Hmm, that didn't save. Try a different folder or name.";
            }
            catch (System.Exception ex) { BadgeText.Text = "Couldn't save: " + ex.Message; }
        }

        void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (PhotoPrivacyBlur.Services.Session.AfterPreview is null) return;
            try
            {
                // The clipboard gets the preview bitmap, not SealedImage.
                System.Windows.Clipboard.SetImage(PhotoPrivacyBlur.Services.Session.AfterPreview);
                BadgeText.Text = "📋  Copied the protected photo to your clipboard.";
            }
            catch (System.Exception ex) { BadgeText.Text = "Couldn't copy: " + ex.Message; }
        }

        void Again_Click(object sender, RoutedEventArgs e)
        {
            // Session is cleared before the welcome page so the next run starts empty.
            PhotoPrivacyBlur.Services.Session.Reset();
            App.Shell.Navigate(new WelcomeView());
        }
    }
}
namespace PhotoPrivacyBlur.Views
{
    public partial class WelcomeView : System.Windows.Controls.UserControl
    {
        public WelcomeView()
        {
            InitializeComponent();
        }

        void Start_Click(object sender, RoutedEventArgs e) => App.Shell.Navigate(new CameraView());
    }
}
namespace PhotoPrivacyBlur.Views
{
    public partial class EditorView : System.Windows.Controls.UserControl
    {
        System.Windows.Point _dragStart;
        /// <summary>
        /// This is non-null only between mouse-down and mouse-up, and MouseMove ignores movement
        /// otherwise.
        /// </summary>
        System.Windows.Shapes.Rectangle? _dragging;

        public EditorView()
        {
            InitializeComponent();
            // The preview is 96 dpi, so with Stretch="None" inside the Viewbox a canvas unit is a photo pixel.
            Photo.Source = PhotoPrivacyBlur.Services.Session.BeforePreview;
        }

        void Boxes_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(Boxes);
            // The fill is semi-transparent red, alpha 110 of 255, so the photo stays visible under
            // the box.
            _dragging = new System.Windows.Shapes.Rectangle { Width = 0, Height = 0, Fill = new SolidColorBrush(Color.FromArgb(110, 255, 40, 40)) };
            Canvas.SetLeft(_dragging, _dragStart.X);
            Canvas.SetTop(_dragging, _dragStart.Y);
            Boxes.Children.Add(_dragging);
            // Capturing keeps move and up events coming when the pointer leaves the canvas, so
            // every drag ends cleanly.
            Boxes.CaptureMouse();
        }

        void Boxes_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragging is null) return;
            System.Windows.Point p = e.GetPosition(Boxes);
            // Min and Abs let the drag go in any direction: a start of (100,80) with the pointer
            // at (60,50) gives left 60, top 50, width 40 and height 30.
            Canvas.SetLeft(_dragging, System.Math.Min(p.X, _dragStart.X));
            Canvas.SetTop(_dragging, System.Math.Min(p.Y, _dragStart.Y));
            _dragging.Width = System.Math.Abs(p.X - _dragStart.X);
            _dragging.Height = System.Math.Abs(p.Y - _dragStart.Y);
        }

        void Boxes_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _dragging = null;
            Boxes.ReleaseMouseCapture();
        }

        void Finish_Click(object sender, RoutedEventArgs e)
        {
            // Canvas positions become pixel rectangles by truncation, so left 10.7 and width 40.9
            // give X 10 and Width 40. A plain click leaves a 0×0 rectangle, which Where drops.
            var areas = Boxes.Children.OfType<System.Windows.Shapes.Rectangle>()
                .Select(r => new OpenCvSharp.Rect((int)Canvas.GetLeft(r), (int)Canvas.GetTop(r), (int)r.Width, (int)r.Height))
                .Where(a => a.Width > 0 && a.Height > 0)
                .ToList();
            if (areas.Count == 0)
            {
                HintText.Text = "Drag a box over something to hide first.";
                return;
            }
            // The rectangles go to Session.Seal before DoneView, which reads the session's
            // previews, is created.
            PhotoPrivacyBlur.Services.Session.Seal(areas);
            App.Shell.Navigate(new DoneView());
        }

        /// <summary>
        /// Going back opens a new camera page rather than returning to the previous one.
        /// </summary>
        void Back_Click(object sender, RoutedEventArgs e) => App.Shell.Navigate(new CameraView());
    }
}
