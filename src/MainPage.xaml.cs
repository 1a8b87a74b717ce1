/*
 * Runs the camera page of a photo-effects app. It shows a live preview with the chosen effect and
 * mask applied, and captures a full photo processed by the same effect. A background thread pulls
 * ARGB preview frames from the camera, runs the current effect over them and hands each result to
 * the UI thread, which copies it into the displayed bitmap; pauseFramesEvent keeps the two threads
 * in step. List selections on the UI thread only record an index or a setting, and the pump thread
 * applies an effect change through the dispatcher before its next frame. Navigating in restores
 * the saved settings and creates the camera, whose Initialized event starts the pump; the shutter
 * stops the pump, captures and processes the photo and opens the preview page; navigating out
 * saves the settings and disposes the camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Threading;
using Microsoft.Devices;
using System.Windows.Media.Imaging;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Shell;
using System.IO;
using Microsoft.Xna.Framework.Media;
using System.ComponentModel;

namespace CameraFX
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// The camera for this page visit. startCamDispose sets it to null before disposing it, so
        /// the next OnNavigatedTo creates and wires up a new one.
        /// </summary>
        private PhotoCamera cam = null;
        /// <summary>
        /// Bitmap shown by effectImage. It is sized to the preview resolution and refilled on the
        /// UI thread by the pump thread's setNewPixels action.
        /// </summary>
        private WriteableBitmap wb = null;
        private Thread ARGBFramesThread = null;
        /// <summary>
        /// Keeps the pump loop running. It is set when pumping starts and cleared on a shutter
        /// press and on navigation away; the shutter handler also reads it, so no capture starts
        /// while the preview is stopped.
        /// </summary>
        private bool pumpARGBFrames = false;
        /// <summary>
        /// Effect applied to preview frames and to the captured photo. After the first visit setup
        /// it is replaced only on the UI thread inside the pump thread's setOptions action, never
        /// directly by the list selection.
        /// </summary>
        private EffectBasic effect = null;
        private BasicMask mask = null;
        private List<EffectBasic> effects = null;
        private List<BasicMask> masks = null;
        private List<FlashModeEntry> flashModes = null;
        private List<ResolutionEntry> resolutions = null;
        /// <summary>
        /// Index into effects chosen by the user. It is written on the UI thread, compared by the
        /// pump thread with the last index it applied, and persisted across visits.
        /// </summary>
        private int selEffectIdx = 0;
        private int selMaskIdx = 0;
        /// <summary>
        /// True from a shutter press until CaptureCompleted; it makes the pump loop exit and blocks
        /// a second capture.
        /// </summary>
        private bool capturingImage = false;
        /// <summary>
        /// Alpha mask of the selected frame, loaded asynchronously and handed to each newly
        /// selected effect; null means no mask.
        /// </summary>
        private WriteableBitmap alphaMap = null;
        /// <summary>
        /// Whether the current effect's option controls are shown in LayoutRoot; toggled by the
        /// options handler and persisted.
        /// </summary>
        private bool showOptions = false;
        /// <summary>
        /// Cleared while the flash or resolution list is filled and preselected, so that the
        /// SelectionChanged events caused by that setup are not taken as a user choice.
        /// </summary>
        private bool userListboxSelection = false;
        private Thread camDispThread = null;
        private static ManualResetEvent captureEvent = new ManualResetEvent(true);
        /// <summary>
        /// Gates the preview pump thread. It is reset before a processed frame or an effect change
        /// is handed to the UI thread and set again once the UI has done it, so at most one frame
        /// is in flight, the pixel buffer is not overwritten while it is being copied and no frame
        /// is processed while the effect is changed. It starts signalled so the first WaitOne
        /// passes at once.
        /// </summary>
        private static ManualResetEvent pauseFramesEvent = new ManualResetEvent(true);
        /// <summary>
        /// Resolution used for still captures. (0,0) means none chosen yet, and cam_Initialized
        /// then takes the camera's first available resolution.
        /// </summary>
        private Size camResolution = new Size(0, 0);
        private FlashMode flashMode = FlashMode.Auto;

        /// <summary>
        /// Full-size photo after the effect has run on it. It is cleared on a shutter press and
        /// filled in cam_CaptureImageAvailable just before navigating to the preview page; being
        /// static, it outlives this page instance.
        /// </summary>
        public static WriteableBitmap currentImage = null;

        public MainPage()
        {
            InitializeComponent();

            // The loading text stays until startPumping hides it once the camera is ready.
            textBlockLoadingEffect.Visibility = Visibility.Visible;

            Loaded += MainPage_Loaded;
        }

        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Runs when a mask image requested in framesListbox_SelectionChanged has loaded. The
        /// decoded bitmap becomes the alpha map and is passed to the current effect on the UI
        /// thread.
        /// </summary>
        private void AlphaImageOpened(object sender, RoutedEventArgs e)
        {
            BitmapImage b = (BitmapImage)sender;
            alphaMap = new WriteableBitmap(b);

            Dispatcher.BeginInvoke(() =>
            {
                effect.setAlphaFrame(alphaMap);
            });
        }
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Cleared here; framesListbox_SelectionChanged sets it again when a mask with an image
            // is selected.
            alphaMap = null;

            // Each setting falls back to its default when its key is absent, as on a first run.
            // The casts expect the types that OnNavigatedFrom stores.
            var settings = IsolatedStorageSettings.ApplicationSettings;

            if (settings.Contains("selEffectIdx"))
            {
                selEffectIdx = (int)settings["selEffectIdx"];
            }
            else
            {
                selEffectIdx = 0;
            }


            if (settings.Contains("selMaskIdx"))
            {
                selMaskIdx = (int)settings["selMaskIdx"];
            }
            else
            {
                selMaskIdx = 0;
            }

            if (settings.Contains("showOptions"))
            {
                showOptions = (bool)settings["showOptions"];
            }
            else
            {
                showOptions = false;
            }

            if (settings.Contains("camResolution"))
            {
                camResolution = (Size)settings["camResolution"];
            }
            else
            {
                camResolution = new Size(0, 0);
            }

            if (settings.Contains("flashMode"))
            {
                flashMode = (FlashMode)settings["flashMode"];
            }
            else
            {
                flashMode = FlashMode.Auto;
            }

            // The list order defines the indices stored in selEffectIdx, so reordering or removing
            // entries changes which effect a saved index restores. Index 0 is also the default.
            effects = new List<EffectBasic>();
            effects.Add(new EffectBasic());
            effects.Add(new EffectBlackAndWhite());
            effects.Add(new EffectBlueonly());
            effects.Add(new EffectEdgeDetect());
            effects.Add(new EffectEmboss());
            effects.Add(new EffectExtractColor());
            effects.Add(new EffectFilm1());
            effects.Add(new EffectFilm2());
            effects.Add(new EffectFilm3());
            effects.Add(new EffectFilm4());
            effects.Add(new EffectSphere());
            effects.Add(new EffectFlipHorizontal());
            effects.Add(new EffectFlipVertical());
            effects.Add(new EffectGaussianBlur());
            effects.Add(new EffectGray());
            effects.Add(new EffectGreenonly());
            effects.Add(new EffectRandomJitter());
            effects.Add(new EffectMeanRemoval());
            effects.Add(new EffectMedianSmooth());
            effects.Add(new EffectMirrorBottom());
            effects.Add(new EffectMirrorLeft());
            effects.Add(new EffectMirrorRight());
            effects.Add(new EffectMirrorTop());
            effects.Add(new EffectMoire());
            effects.Add(new EffectNegative());
            effects.Add(new EffectNightVision());
            effects.Add(new EffectPixelate());
            effects.Add(new EffectPosterize());
            effects.Add(new EffectRedonly());
            effects.Add(new EffectSepia());
            effects.Add(new EffectSharpen());
            effects.Add(new EffectSolarize());
            effects.Add(new EffectThermal());
            effects.Add(new EffectTwirl());
            effects.Add(new EffectWarp());
            effects.Add(new EffectWater());


            effectListbox.ItemsSource = effects;

            // On entry the effect is set directly; later changes go through the pump thread.
            effect = effects[selEffectIdx];
            if(showOptions)
            {
                effect.showOptions(this.LayoutRoot);
            }
            // Setting SelectedIndex can fire effectListbox_SelectionChanged, which shows the
            // loading text and updates the second app bar button.
            effectListbox.SelectedIndex = selEffectIdx;

            // The first entry passes null as its last argument; framesListbox_SelectionChanged
            // treats a null MaskName as no mask.
            masks = new List<BasicMask>();
            masks.Add(new BasicMask("None", "/images/effect_none.jpg", null));
            masks.Add(new BasicMask("Lomo", "/images/frame_lomo.jpg", "/images/mask_lomo.png"));
            masks.Add(new BasicMask("Mask 1", "/images/frame_mask1.jpg", "/images/mask_mask1.png"));
            masks.Add(new BasicMask("Vignetting", "/images/frame_vignetting.jpg", "/images/mask_vignetting.png"));

            framesListbox.ItemsSource = masks;

            mask = masks[selMaskIdx];
            // Setting SelectedIndex can fire framesListbox_SelectionChanged, which loads the alpha
            // image of the restored mask.
            framesListbox.SelectedIndex = selMaskIdx;

            var phoneService = PhoneApplicationService.Current;
            // Disabling user idle detection keeps the screen from locking while the preview runs.
            phoneService.UserIdleDetectionMode = IdleDetectionMode.Disabled;


            // A camera is created only when none exists. Its events and the camera button handlers
            // are attached here, and OnNavigatedFrom detaches the button handlers, so each visit
            // has one set of them.
            if (cam == null)
            {
                cam = new PhotoCamera();

                // Event handler for camera preview initialization (available or change of the size, for example, when flipping the camera).
                cam.Initialized += cam_Initialized;
                cam.CaptureCompleted += cam_CaptureCompleted;
                cam.CaptureImageAvailable += cam_CaptureImageAvailable;
                cam.AutoFocusCompleted += cam_AutoFocusCompleted;

                // Event handler for button events
                CameraButtons.ShutterKeyHalfPressed += OnButtonHalfPress;
                CameraButtons.ShutterKeyPressed += OnButtonFullPress;
                CameraButtons.ShutterKeyReleased += OnButtonRelease;
            }

            // The viewfinder brush shows the camera's own preview; effectImage shows the processed
            // frames.
            viewfinderBrush.SetSource(cam);

            // Copies the theme background colour channel by channel into a new brush for the
            // selection list.
            var currentBackgroundColor = (System.Windows.Media.Color)Application.Current.Resources["PhoneBackgroundColor"];
            var backgroundBrushColor = new System.Windows.Media.Color()
            {
                A = currentBackgroundColor.A,
                R = currentBackgroundColor.R,
                G = currentBackgroundColor.G,
                B = currentBackgroundColor.B
            };
            this.listBoxSelection.Background = new System.Windows.Media.SolidColorBrush(backgroundBrushColor);

            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// Runs on its own thread, started from OnNavigatedFrom. The field is cleared before
        /// Dispose so the next OnNavigatedTo sees null and builds a new camera; exceptions from
        /// Dispose are discarded.
        /// </summary>
        private void startCamDispose()
        {
            try
            {
                var c = cam;
                cam = null;
                c.Dispose();
            }
            catch (Exception)
            {
            }
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Clearing the flag lets the pump loop end. Abort raises ThreadAbortException in the
            // pump thread, ending it even inside a wait; if the camera never initialized, the
            // thread field is null and the resulting exception is ignored.
            pumpARGBFrames = false;

            try
            {
                ARGBFramesThread.Abort();
            }
            catch (Exception)
            {
            }

            // These values are read back in OnNavigatedTo; nothing reaches isolated storage until
            // Save.
            var settings = IsolatedStorageSettings.ApplicationSettings;

            saveValueToIsolatedStore(settings, "selEffectIdx", selEffectIdx);
            saveValueToIsolatedStore(settings, "selMaskIdx", selMaskIdx);
            saveValueToIsolatedStore(settings, "showOptions", showOptions);
            saveValueToIsolatedStore(settings, "camResolution", camResolution);
            saveValueToIsolatedStore(settings, "flashMode", flashMode);
            settings.Save();

            try
            {
                // Disposal runs on a separate thread, so this method returns without waiting for
                // Dispose.
                camDispThread = new Thread(new ThreadStart(startCamDispose));
                camDispThread.Start();
                // Attached again with the new camera in OnNavigatedTo.
                CameraButtons.ShutterKeyHalfPressed -= OnButtonHalfPress;
                CameraButtons.ShutterKeyPressed -= OnButtonFullPress;
                CameraButtons.ShutterKeyReleased -= OnButtonRelease;
                // The option controls are removed from LayoutRoot and the effect's buffers
                // released before leaving.
                if (showOptions)
                {
                    effect.hideOptions(this.LayoutRoot);
                }
                effect.cleanBuffers();
            }
            catch (Exception)
            {                
            }

            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// While the flash or resolution list is open, Back closes it and shows the app bar again
        /// instead of leaving the page.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            if (listBoxSelection.Visibility == Visibility.Visible)
            {
                listBoxSelection.Visibility = Visibility.Collapsed;
                base.ApplicationBar.IsVisible = true;
                e.Cancel = true;

                return;
            }
            base.OnBackKeyPress(e);
        }

        /// <summary>
        /// Writes a value whether or not the key already exists, using the indexer for existing
        /// keys and Add for new ones. Nothing is persisted until settings.Save is called.
        /// </summary>
        public static void saveValueToIsolatedStore(IsolatedStorageSettings settings, string key, object value)
        {
            if (settings.Contains(key))
            {
                settings[key] = value;
            }
            else
            {
                settings.Add(key, value);
            }
        }

        /// <summary>
        /// Runs once the camera is ready. The preview runs at the first available resolution, while
        /// camResolution keeps the capture choice and takes the first resolution only while it is
        /// still (0,0). Errors while setting these are ignored and pumping starts anyway; on
        /// failure nothing starts and the loading text stays.
        /// </summary>
        private void cam_Initialized(object sender, CameraOperationCompletedEventArgs e)
        {
            if (e.Succeeded)
            {
                try
                {
                    if (camResolution == new Size(0, 0))
                    {
                        camResolution = cam.AvailableResolutions.ElementAt(0);
                    }
                    cam.Resolution = cam.AvailableResolutions.ElementAt(0);
                    cam.FlashMode = flashMode;
                }
                catch (Exception)
                {
                }

                startPumping();
            }
        }


        /// <summary>
        /// Reads the preview size on the calling thread. On the UI thread it then sizes the effect
        /// and a new bitmap to it, hides the loading text and starts a new pump thread. It is
        /// called on camera initialization and when a resolution is picked while the pump is
        /// stopped.
        /// </summary>
        private void startPumping()
        {
            int w = (int)cam.PreviewResolution.Width;
            int h = (int)cam.PreviewResolution.Height;

            Dispatcher.BeginInvoke(() =>
                {
                    effect.setDimension(w, h);
                    effectImage.Visibility = Visibility.Visible;

                    // Set before the thread starts so that its loop runs.
                    pumpARGBFrames = true;
                    textBlockLoadingEffect.Visibility = System.Windows.Visibility.Collapsed;
                    ARGBFramesThread = new Thread(PumpARGBFrames);

                    wb = new WriteableBitmap(w, h);
                    effectImage.Width = w;
                    effectImage.Height = h;
                    effectImage.Source = wb;
                    ARGBFramesThread.Start();
                });
        }
        /// <summary>
        /// Only records the index and updates the UI. The pump thread notices the new index before
        /// its next frame, swaps the effect and hides the loading text. The second app bar button
        /// is enabled only for effects whose hasOptions is true.
        /// </summary>
        private void effectListbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (effectListbox.SelectedIndex < 0)
            {
                return;
            }

            textBlockLoadingEffect.Visibility = Visibility.Visible;
            selEffectIdx = effectListbox.SelectedIndex;

            ApplicationBarIconButton btn = (ApplicationBarIconButton)base.ApplicationBar.Buttons[1];
            btn.IsEnabled = effects[selEffectIdx].hasOptions;
        }

        private void cam_AutoFocusCompleted(object sender, CameraOperationCompletedEventArgs e)
        {
        }

        /// <summary>
        /// A half press starts focusing and the release cancels it; any error from the camera is
        /// ignored.
        /// </summary>
        private void OnButtonHalfPress(object sender, EventArgs e)
        {
            try
            {
                cam.Focus();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes a screenshot of the rendered image on the screen.
        /// </summary>
        private void takeScreenShot()
        {
            // Renders the whole page into a bitmap of its current size and saves it to the media
            // library as a JPEG at quality 100. The file name comes from the current local time in
            // the pattern yyyy-MM-dd-HH-mm-ss.jpg.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var b = new WriteableBitmap((int)ActualWidth, (int)ActualHeight);
                b.Render(this, null);
                b.Invalidate();

                MemoryStream stream = new MemoryStream();
                b.SaveJpeg(stream, b.PixelWidth, b.PixelHeight, 0, 100);
                stream.Position = 0;

                using (MediaLibrary mediaLibrary = new MediaLibrary())
                {
                    var fileName = String.Format("{0:yyyy-MM-dd-HH-mm-ss}.jpg", DateTime.Now);
                    mediaLibrary.SavePicture(fileName, stream);
                }
            });
        }

        /// <summary>
        /// A press is ignored while a capture is running or while the pump is stopped. Otherwise
        /// the pump flag is cleared and pauseFramesEvent reset, so a pump thread waiting on it
        /// stays blocked until CaptureCompleted sets it. The options are hidden and the progress
        /// bar shown on the UI thread.
        /// </summary>
        private void OnButtonFullPress(object sender, EventArgs e)
        {
            if (capturingImage || !pumpARGBFrames)
            {
                return;
            }

            currentImage = null;

            pumpARGBFrames = false;
            pauseFramesEvent.Reset();
            capturingImage = true;

            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (showOptions)
                {
                    effect.hideOptions(this.LayoutRoot);
                }
                progressBar.Visibility = System.Windows.Visibility.Visible;
                progressTxt.Visibility = System.Windows.Visibility.Visible;
                progressBar.Value = 20;
            });

            // The preview runs at the first available resolution. The chosen capture resolution is
            // set only for the capture and is replaced again in cam_CaptureCompleted.
            cam.Resolution = camResolution;
            cam.CaptureImage();
        }

        private void OnButtonRelease(object sender, EventArgs e)
        {
            try
            {
                cam.CancelFocus();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Puts the camera back at the first available resolution, advances the progress bar and
        /// releases both the pump thread's wait and the capture guard. The image data arrives
        /// separately in cam_CaptureImageAvailable.
        /// </summary>
        private void cam_CaptureCompleted(object sender, CameraOperationCompletedEventArgs e)
        {
            try
            {
                cam.Resolution = cam.AvailableResolutions.ElementAt(0);
            }
            catch (Exception)
            {
            }

            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                progressBar.Value = 30;
            });

            pauseFramesEvent.Set();
            capturingImage = false;
        }




        /// <summary>
        /// Decodes the captured JPEG into currentImage on the UI thread, resizes the current effect
        /// to the photo and runs it over every pixel, then shows the options again and opens the
        /// preview page. Any failure shows an error box and the page stays. The effect keeps the
        /// photo size until startPumping sets the preview size again.
        /// </summary>
        private void cam_CaptureImageAvailable(object sender, Microsoft.Devices.ContentReadyEventArgs e)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                progressBar.Value = 40;
            });
            Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        currentImage = new WriteableBitmap((int)cam.Resolution.Width, (int)cam.Resolution.Height);
                        // LoadJpeg reads from the stream's current position, so the stream is
                        // rewound first.
                        e.ImageStream.Position = 0;
                        currentImage.LoadJpeg(e.ImageStream);

                        progressBar.Value = 50;

                        effect.setDimension(currentImage.PixelWidth, currentImage.PixelHeight);
                        // processFrame returns an array that is copied back over the bitmap's
                        // pixels, so the bitmap then holds the processed photo.
                        effect.processFrame(currentImage.Pixels).CopyTo(currentImage.Pixels, 0);

                        progressBar.Value = 100;

                        progressBar.Visibility = System.Windows.Visibility.Collapsed;
                        progressTxt.Visibility = System.Windows.Visibility.Collapsed;

                        if (showOptions)
                        {
                            effect.showOptions(this.LayoutRoot);
                        }

                        // The processed photo stays in the static currentImage after the
                        // navigation.
                        NavigationService.Navigate(new Uri("/ImagePreviewPage.xaml", UriKind.Relative));
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("An error occured during capturing. Please try again.", "Error", MessageBoxButton.OK);
                    }
                }));
        }
        /// <summary>
        /// Body of the pump thread. Each pass leaves on capture, waits until the previous frame has
        /// been shown, reads a preview frame, applies any size or effect change on the UI thread,
        /// runs the effect and queues the copy into wb. The buffer holds w*h ints, for example
        /// 307200 for a 640x480 preview.
        /// </summary>
        private void PumpARGBFrames()
        {
            int w = (int)cam.PreviewResolution.Width;
            int h = (int)cam.PreviewResolution.Height;
            int[] ARGBPx = new int[w * h];
            // Effect index last applied by this thread; compared with selEffectIdx on each pass.
            int lastEffectIdx = this.selEffectIdx;

            try
            {
                // Local reference, so clearing the cam field in startCamDispose does not change
                // the camera the loop reads from.
                PhotoCamera c = cam;

                while (pumpARGBFrames)
                {
                    // Add onetime event to update effect
                    Action setOptions = null;
                    {
                        // If we perform an image capture, exit
                        if (capturingImage)
                        {
                            pauseFramesEvent.Set();
                            break;
                        }

                        // Pause thread execution until signaled
                        pauseFramesEvent.WaitOne();

                        bool resetDimension = false;

                        // A new preview size needs a new buffer and, on the UI thread, a new
                        // effect size and display bitmap. For example, 640x480 becoming 480x640
                        // keeps the count of 307200 but still reallocates, because the width
                        // differs.
                        if (w != c.PreviewResolution.Width || h != c.PreviewResolution.Height)
                        {
                            // Resolution changed eg. while flipping camera.
                            w = (int)c.PreviewResolution.Width;
                            h = (int)c.PreviewResolution.Height;

                            ARGBPx = new int[w * h];
                            resetDimension = true;
                        }

                        // Fills ARGBPx with the current preview frame, one 32-bit ARGB value per
                        // pixel.
                        c.GetPreviewBufferArgb32(ARGBPx);

                        // The lambda captures w, h and resetDimension of this pass; it is built
                        // only when the size or the effect index differs.
                        if (resetDimension || selEffectIdx != lastEffectIdx)
                        {
                            // Runs on the UI thread. For a new size it rebuilds wb; for a new
                            // effect it cleans the old one, moves the option controls over, sizes
                            // the new effect and gives it the current alpha map. Setting the event
                            // at the end releases the pump thread.
                            setOptions = () =>
                            {
                                if (resetDimension)
                                {
                                    effect.setDimension(w, h);

                                    wb = new WriteableBitmap(w, h);
                                    effectImage.Width = w;
                                    effectImage.Height = h;
                                    effectImage.Source = wb;
                                }

                                // lastEffectIdx is only advanced here, on the UI thread; the
                                // pump thread waits for this lambda before it processes a frame.
                                if (selEffectIdx != lastEffectIdx)
                                {
                                    effect.cleanBuffers();

                                    if (showOptions)
                                    {
                                        effect.hideOptions(this.LayoutRoot);
                                    }
                                    effect = effects[selEffectIdx];
                                    if (showOptions)
                                    {
                                        effect.showOptions(this.LayoutRoot);
                                    }

                                    effect.setDimension(w, h);
                                    effect.setAlphaFrame(alphaMap);

                                    textBlockLoadingEffect.Visibility = System.Windows.Visibility.Collapsed;
                                    lastEffectIdx = selEffectIdx;
                                }
                                pauseFramesEvent.Set();

                            };

                            // The effect is cleaned and resized on the UI thread, so no frame is
                            // processed with it until that is done.
                            pauseFramesEvent.Reset();
                            // The pump thread blocks here until the lambda has set the event.
                            Deployment.Current.Dispatcher.BeginInvoke(setOptions);
                            pauseFramesEvent.WaitOne();
                        }
                    }

                    try
                    {
                        // processFrame may return a different array; ARGBPx then refers to it for
                        // the copy below and the next GetPreviewBufferArgb32.
                        ARGBPx = effect.processFrame(ARGBPx);
                    }
                    catch (Exception)
                    {
                        // A failed frame is dropped: the event ends up signalled and the loop
                        // moves on to the next frame.
                        pauseFramesEvent.Reset();
                        pauseFramesEvent.Set();

                        continue;
                    }
                    // The next pass blocks in WaitOne until setNewPixels sets the event again.
                    pauseFramesEvent.Reset();

                    Action setNewPixels = () =>
                    {
                        // Copies into the bitmap's pixel array and invalidates it so that it is
                        // redrawn.
                        ARGBPx.CopyTo(wb.Pixels, 0);
                        wb.Invalidate();
                        pauseFramesEvent.Set();
                    };

                    Deployment.Current.Dispatcher.BeginInvoke(setNewPixels);
                }
            }
            catch (Exception)
            {
                // Any exception from the loop, including the abort raised from OnNavigatedFrom,
                // ends the thread here.
                Dispatcher.BeginInvoke(() =>
                {
                });
            }
        }

        /// <summary>
        /// Records the chosen mask and loads its alpha image. A null MaskName clears the alpha map
        /// on the current effect at once; otherwise the image loads asynchronously and
        /// AlphaImageOpened passes it to the effect.
        /// </summary>
        private void framesListbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (framesListbox.SelectedIndex < 0)
            {
                return;
            }

            selMaskIdx = framesListbox.SelectedIndex;
            if (selMaskIdx < 0)
            {
                selMaskIdx = 0;
            }
            mask = masks[selMaskIdx];


            if (mask.MaskName == null)
            {
                alphaMap = null;
                effect.setAlphaFrame(null);
                return;
            }

            var uri = new Uri(mask.MaskName, UriKind.Relative);
            var img = new BitmapImage();
            // BitmapCreateOptions.None turns off delayed creation, so the image starts loading
            // once UriSource is set, without being in the visual tree, and ImageOpened can fire.
            img.CreateOptions = BitmapCreateOptions.None;
            img.ImageOpened += AlphaImageOpened;
            img.UriSource = uri;
        }

        /// <summary>
        /// Shows the mask list and replaces the first app bar button with one that switches back;
        /// ApplicationBarIconButton_Effects does the reverse, so the two handlers alternate.
        /// </summary>
        private void ApplicationBarIconButton_Frame(object sender, EventArgs e)
        {
            effectListbox.Visibility = Visibility.Collapsed;
            framesListbox.Visibility = Visibility.Visible;

            base.ApplicationBar.Buttons.RemoveAt(0);
            var b = new ApplicationBarIconButton(new Uri("/images/appbar.favs.rest.png", UriKind.Relative));
            b.Text = "Effects";
            b.Click += ApplicationBarIconButton_Effects;
            base.ApplicationBar.Buttons.Insert(0, b);
        }

        private void ApplicationBarIconButton_Effects(object sender, EventArgs e)
        {
            effectListbox.Visibility = Visibility.Visible;
            framesListbox.Visibility = Visibility.Collapsed;


            base.ApplicationBar.Buttons.RemoveAt(0);
            var b = new ApplicationBarIconButton(new Uri("/Images/appbar.frame.rest.png", UriKind.Relative));
            b.Text = "Masks";
            b.Click += ApplicationBarIconButton_Frame;
            base.ApplicationBar.Buttons.Insert(0, b);
        }

        /// <summary>
        /// Toggles the option controls, showing them only if the current effect has options; any
        /// error is ignored. The flag flips even for an effect without options, and later effect
        /// changes show or hide controls by it.
        /// </summary>
        private void ApplicationBarIconButton_Options(object sender, EventArgs e)
        {
            try
            {
                showOptions = !showOptions;

                if (showOptions && effect.hasOptions)
                {
                    effect.showOptions(this.LayoutRoot);
                }
                else
                {
                    effect.hideOptions(this.LayoutRoot);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens the selection list with the flash modes the camera supports, built once per page
        /// instance in the order Auto, On, Off, Red-eye, with the camera's current mode
        /// preselected. The app bar stays hidden until a choice, a tap or Back closes the list.
        /// </summary>
        private void ApplicationBarIconButton_Flash(object sender, EventArgs e)
        {
            try
            {
                userListboxSelection = false;
                if (flashModes == null)
                {
                    flashModes = new List<FlashModeEntry>();

                    if (cam.IsFlashModeSupported(FlashMode.Auto))
                    {
                        flashModes.Add(new FlashModeEntry(FlashMode.Auto, "Auto"));
                    }
                    if (cam.IsFlashModeSupported(FlashMode.On))
                    {
                        flashModes.Add(new FlashModeEntry(FlashMode.On, "On"));
                    }
                    if (cam.IsFlashModeSupported(FlashMode.Off))
                    {
                        flashModes.Add(new FlashModeEntry(FlashMode.Off, "Off"));
                    }
                    if (cam.IsFlashModeSupported(FlashMode.RedEyeReduction))
                    {
                        flashModes.Add(new FlashModeEntry(FlashMode.RedEyeReduction, "Red-eye"));
                    }
                }

                listBoxSelection.ItemsSource = flashModes;
                for (int i = 0; i < flashModes.Count; i++)
                {
                    if (flashModes[i].flashMode == this.cam.FlashMode)
                    {
                        listBoxSelection.SelectedIndex = i;
                        break;
                    }
                }
                listBoxSelection.Visibility = System.Windows.Visibility.Visible;
                base.ApplicationBar.IsVisible = false;

                userListboxSelection = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens the selection list with the camera's available resolutions, built once per page
        /// instance, with camResolution preselected; the app bar stays hidden as for the flash
        /// list.
        /// </summary>
        private void ApplicationBarIconButton_Resolution(object sender, EventArgs e)
        {
            try
            {
                userListboxSelection = false;
                if (resolutions == null)
                {
                    resolutions = new List<ResolutionEntry>();

                    var tmpResolutions = cam.AvailableResolutions;

                    for (int i = 0; i < tmpResolutions.Count(); i++)
                    {
                        resolutions.Add(new ResolutionEntry(tmpResolutions.ElementAt(i)));
                    }
                }

                listBoxSelection.ItemsSource = resolutions;
                for (int i = 0; i < resolutions.Count; i++)
                {
                    if (resolutions[i].resolution == this.camResolution)
                    {
                        listBoxSelection.SelectedIndex = i;
                        break;
                    }
                }
                listBoxSelection.Visibility = System.Windows.Visibility.Visible;
                base.ApplicationBar.IsVisible = false;

                userListboxSelection = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies a user choice, telling the two lists apart by which one is the ItemsSource. A
        /// flash mode goes to the camera at once and is remembered; a resolution is only stored for
        /// the next capture and restarts the pump if it is stopped. The list then closes.
        /// </summary>
        private void listBoxSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listBoxSelection.ItemsSource == null || listBoxSelection.SelectedIndex < 0 || !userListboxSelection)
            {
                return;
            }

            if (listBoxSelection.ItemsSource == flashModes && flashModes != null)
            {
                cam.FlashMode = flashModes[listBoxSelection.SelectedIndex].flashMode;
                flashMode = cam.FlashMode;
            }
            else if (listBoxSelection.ItemsSource == resolutions && resolutions != null)
            {
                camResolution = resolutions[listBoxSelection.SelectedIndex].resolution;

                if (!pumpARGBFrames)
                {
                    startPumping();
                }
            }
            listBoxSelection.Visibility = System.Windows.Visibility.Collapsed;
            base.ApplicationBar.IsVisible = true;
        }

        /// <summary>
        /// Closes the list on any tap, which also covers tapping the item already selected, where
        /// SelectionChanged does not fire.
        /// </summary>
        private void listBoxSelection_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (listBoxSelection.ItemsSource == null || listBoxSelection.SelectedIndex < 0)
            {
                return;
            }
            listBoxSelection.Visibility = System.Windows.Visibility.Collapsed;
            base.ApplicationBar.IsVisible = true;
        }
        
        /// <summary>
        /// Opens the app's web page in the phone's browser.
        /// </summary>
        private void ApplicationBarMenuItem_WebsiteClick(object sender, EventArgs e)
        {
            var htmlTask = new Microsoft.Phone.Tasks.WebBrowserTask();
            htmlTask.Uri = new Uri("http://links.example/camerafx");
            htmlTask.Show();
        }

        private void ApplicationBarMenuItem_InfoClick(object sender, EventArgs e)
        {
            MessageBox.Show("CameraFX 1.0 (C) by BelvoVo\n\nWeb: http://www.calterex.example\nEmail: office@calterex.example", "CameraFX", MessageBoxButton.OK);
        }

        /// <summary>
        /// Brings the preselected item into view when the list loads; the two handlers below do the
        /// same for their lists.
        /// </summary>
        private void effectListbox_Loaded(object sender, RoutedEventArgs e)
        {
            effectListbox.ScrollIntoView(effectListbox.SelectedItem);
        }

        private void framesListbox_Loaded(object sender, RoutedEventArgs e)
        {
            framesListbox.ScrollIntoView(framesListbox.SelectedItem);
        }

        private void listBoxSelection_Loaded(object sender, RoutedEventArgs e)
        {
            listBoxSelection.ScrollIntoView(listBoxSelection.SelectedItem);
        }
    }
}
