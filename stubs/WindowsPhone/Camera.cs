// Stand-in for the phone's camera (Microsoft.Devices): a device stand-in whose sensor sees a scene
// image, the file CAMERAFX_SCENE names, or without one a generated gradient. It does no optics.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Microsoft.Devices
{
    public enum FlashMode { On = 1, Off = 2, Auto = 3, RedEyeReduction = 4 }

    public class CameraOperationCompletedEventArgs : EventArgs
    {
        public CameraOperationCompletedEventArgs(bool succeeded) { Succeeded = succeeded; }
        public bool Succeeded { get; }
    }

    public class ContentReadyEventArgs : EventArgs
    {
        public ContentReadyEventArgs(Stream imageStream) { ImageStream = imageStream; }
        public Stream ImageStream { get; }
    }

    /// <summary>
    /// SetSource here ignores the brush and only starts the camera, so nothing is drawn; on the
    /// phone the brush shows the live preview.
    /// </summary>
    public static class CameraVideoBrushExtensions
    {
        /// <summary>Shows the camera's preview on the brush; the camera then initialises.</summary>
        public static void SetSource(this VideoBrush brush, PhotoCamera camera) => camera.Start();
    }

    public class PhotoCamera : IDisposable
    {
        static readonly Size[] resolutions = { new Size(640, 480), new Size(1024, 768), new Size(1280, 960) };
        readonly WriteableBitmap scene;
        int[] preview;
        DateTime nextFrame = DateTime.UtcNow;
        bool disposed;

        public PhotoCamera()
        {
            string file = Environment.GetEnvironmentVariable("CAMERAFX_SCENE");
            if (!string.IsNullOrEmpty(file))
            {
                scene = new WriteableBitmap(0, 0);
                using (var stream = File.OpenRead(file))
                    Codec.Decode(stream, scene);
                return;
            }
            scene = new WriteableBitmap(640, 480);
            for (int y = 0; y < 480; y++)
                for (int x = 0; x < 640; x++)
                    scene.Pixels[y * 640 + x] = unchecked((int)0xFF000080) | (x * 255 / 639) << 16 | (y * 255 / 479) << 8;
        }

        public event EventHandler<CameraOperationCompletedEventArgs> Initialized;
        public event EventHandler<CameraOperationCompletedEventArgs> CaptureCompleted;
        public event EventHandler<CameraOperationCompletedEventArgs> AutoFocusCompleted;
        public event EventHandler<ContentReadyEventArgs> CaptureImageAvailable;

        public Size PreviewResolution => resolutions[0];
        public IEnumerable<Size> AvailableResolutions => resolutions;
        public Size Resolution { get; set; } = resolutions[0];
        public FlashMode FlashMode { get; set; } = FlashMode.Auto;

        /// <summary>
        /// A fixed answer: every mode but RedEyeReduction counts as supported, whereas on the phone
        /// the answer depends on its camera hardware.
        /// </summary>
        public bool IsFlashModeSupported(FlashMode mode) => mode != FlashMode.RedEyeReduction;

        internal void Start() => OnCameraThread(() => Initialized?.Invoke(this, new CameraOperationCompletedEventArgs(true)));

        /// <summary>The scene at preview size as opaque ARGB, paced like a sensor (about 30 frames a second).</summary>
        public void GetPreviewBufferArgb32(int[] pixelData)
        {
            if (disposed) throw new ObjectDisposedException(nameof(PhotoCamera));
            var wait = nextFrame - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            nextFrame = DateTime.UtcNow.AddMilliseconds(33);
            if (preview == null) preview = Shot(PreviewResolution);
            preview.CopyTo(pixelData, 0);
        }

        /// <summary>Encodes the scene at the current Resolution as JPEG, then reports it and completion.</summary>
        public void CaptureImage()
        {
            if (disposed) throw new ObjectDisposedException(nameof(PhotoCamera));
            var size = Resolution;
            OnCameraThread(() =>
            {
                var jpeg = new MemoryStream();
                Codec.EncodeJpeg(Shot(size), (int)size.Width, (int)size.Height, jpeg, 95);
                jpeg.Position = 0;
                CaptureImageAvailable?.Invoke(this, new ContentReadyEventArgs(jpeg));
                CaptureCompleted?.Invoke(this, new CameraOperationCompletedEventArgs(true));
            });
        }

        /// <summary>
        /// Focus reports success at once on a new thread and CancelFocus does nothing; no lens is
        /// moved.
        /// </summary>
        public void Focus() => OnCameraThread(() => AutoFocusCompleted?.Invoke(this, new CameraOperationCompletedEventArgs(true)));
        public void CancelFocus() { }
        /// <summary>
        /// Dispose only sets the flag that makes preview and capture throw; Start and Focus still
        /// run after it.
        /// </summary>
        public void Dispose() => disposed = true;

        int[] Shot(Size size)
        {
            int w = (int)size.Width, h = (int)size.Height;
            var pixels = new int[w * h];
            Codec.Scale(scene.Pixels, scene.PixelWidth, scene.PixelHeight, pixels, w, h);
            for (int i = 0; i < pixels.Length; i++) pixels[i] |= unchecked((int)0xFF000000);
            return pixels;
        }

        static void OnCameraThread(Action a) => new Thread(() => a()) { IsBackground = true, Name = "camera" }.Start();
    }

    /// <summary>The camera's shutter key; the host raises its events on the UI thread.</summary>
    public static class CameraButtons
    {
        public static event EventHandler ShutterKeyHalfPressed;
        public static event EventHandler ShutterKeyPressed;
        public static event EventHandler ShutterKeyReleased;

        public static void PressHalf() => ShutterKeyHalfPressed?.Invoke(null, EventArgs.Empty);
        public static void PressFull() => ShutterKeyPressed?.Invoke(null, EventArgs.Empty);
        public static void Release() => ShutterKeyReleased?.Invoke(null, EventArgs.Empty);
    }
}
