using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;

namespace PhotoPrivacyBlur.Services
{
    public sealed class CameraService : IDisposable
    {
        const string NoCamera = "Can't get a picture from this camera. Try \"Switch camera\" or open a file instead.";

        readonly object _gate = new();
        CancellationTokenSource? _cts;
        Mat? _latest;

        public event Action<BitmapSource>? FrameReady;
        public event Action<string>? Failed;

        public void Start(int deviceIndex)
        {
            Stop();
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            Task.Run(() => Run(deviceIndex, token));
        }

        // Each loop owns its VideoCapture and releases it when it ends, so Stop never waits for it.
        void Run(int deviceIndex, CancellationToken token)
        {
            using var capture = new VideoCapture(deviceIndex);
            using var frame = new Mat();
            while (!token.IsCancellationRequested)
            {
                if (!capture.IsOpened() || !capture.Read(frame) || frame.Empty())
                {
                    if (!token.IsCancellationRequested)
                        Failed?.Invoke(NoCamera);
                    return;
                }
                lock (_gate)
                {
                    // Checked under the lock so that no frame is kept after Dispose has freed the last one.
                    if (token.IsCancellationRequested)
                        return;
                    _latest?.Dispose();
                    _latest = frame.Clone();
                }
                BitmapSource bitmap = frame.ToBitmapSource();
                bitmap.Freeze();
                FrameReady?.Invoke(bitmap);
            }
        }

        public Mat? Capture()
        {
            lock (_gate)
                return _latest?.Clone();
        }

        // Called on the UI thread while the loop may be waiting in Dispatcher.Invoke, so it only signals.
        public void Stop()
        {
            _cts?.Cancel();
            _cts = null;
        }

        public void SwitchTo(int deviceIndex) => Start(deviceIndex);

        public void Dispose()
        {
            Stop();
            lock (_gate)
            {
                _latest?.Dispose();
                _latest = null;
            }
        }
    }
}
