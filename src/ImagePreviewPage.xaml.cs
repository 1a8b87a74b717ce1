using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework.Media;

namespace CameraFX
{
    public partial class Page1 : PhoneApplicationPage
    {
        /// <summary>
        /// Set on the first save request and cleared on every navigation to this page, so repeated
        /// taps of Save or Back start at most one saving thread per visit.
        /// </summary>
        private bool mSavedPressed;            // safety against pressing 2 times: make sure image is only saved once

        public Page1()
        {
            InitializeComponent();
        }


        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            mSavedPressed = false;
            if (MainPage.currentImage != null)
            {
                imagePreview.Source = MainPage.currentImage;
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            textBlockSaving.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Back always saves rather than discards; the event is cancelled because the page leaves
        /// on its own through GoBack once saving has finished.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            savePicture();
            e.Cancel = true;
        }


        /// <summary>
        /// Runs on a background thread. On an encoding or library error the image stays on the
        /// page and the user is told, so the save can be tried again.
        /// </summary>
        private void imageSavingWorker()
        {
            try
            {
                MemoryStream stream = new MemoryStream();

                /// save image to jpg, on the UI thread that owns the bitmap
                Exception encodingError = null;
                var encoded = new System.Threading.ManualResetEvent(false);
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    try { Extensions.SaveJpeg(MainPage.currentImage, stream, MainPage.currentImage.PixelWidth, MainPage.currentImage.PixelHeight, 0, 100); }
                    catch (Exception ex) { encodingError = ex; }
                    encoded.Set();
                });
                encoded.WaitOne();
                encoded.Dispose();
                if (encodingError != null) throw encodingError;
                // SaveJpeg leaves the stream at its end; it must be rewound or the media library
                // would read zero bytes.
                stream.Position = 0;                  
                
                /// save jpg to media library
                using (MediaLibrary library = new MediaLibrary())
                {
                    // Names are only to the second, e.g. 2012-03-04-15-06-07.jpg, so two saves
                    // within the same second get the same name.
                    string pictureName = string.Format("{0:yyyy-MM-dd-HH-mm-ss}.jpg", DateTime.Now);
                    library.SavePicture(pictureName, stream);
                }
            }
            catch(Exception e)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        textBlockSaving.Visibility = System.Windows.Visibility.Collapsed;
                        mSavedPressed = false;
                        MessageBox.Show("The picture could not be saved. Please try again.", "Error", MessageBoxButton.OK);
                    });
                return;
            }

            // Clearing here makes a later savePicture call take the "no image" branch instead of
            // saving the same picture again.
            MainPage.currentImage = null;    // image saved, clear current image          

            // go back to the main page inside UI thread                
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    NavigationService.GoBack(); // Return back to main page         
                });
        }

        /// <summary>
        /// Shows the wait text and saves off the UI thread; with no image it simply goes back.
        /// </summary>
        private void savePicture()
        {
            if (MainPage.currentImage != null)
            {                
                if (mSavedPressed == false)
                {
                    mSavedPressed = true;

                    textBlockSaving.Visibility = System.Windows.Visibility.Visible;        // make "please wait" text  visible
                                      
                    /// start new thread to save image,
                    /// otherwise "please wait" would not be shown before save is started
                    try
                    {
                        System.Threading.Thread savingThread = new System.Threading.Thread(imageSavingWorker);                   
                        savingThread.Start();
                    }
                    catch (System.Exception ex)
                    {

                    }
                }
            }
            else
            {
                // no image available, should not happen
                NavigationService.GoBack(); 
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
           savePicture();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Discarding just drops the shared image; nothing was written, so there is nothing to
            // delete.
            MainPage.currentImage = null;
            NavigationService.GoBack(); 
        }

        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/WebuploadPage.xaml", UriKind.Relative));
           
        }
    }
}
