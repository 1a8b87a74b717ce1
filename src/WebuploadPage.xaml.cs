/*
 * Drives a step-by-step upload of the current camera image to one of four web services. On arrival
 * the image is written as a JPEG into isolated storage and a list of services is shown. A tap
 * creates the matching engine and wires its events into this page, and m_state then decides what
 * each list tap and OK press means as the flow moves through login, album choice or creation,
 * message entry and upload. Tokens and last-used album ids are read from application settings in
 * the constructor and written back as the flow progresses. Cancel, a declined retry or a finished
 * upload all return to the service list.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace CameraFX
{
    public partial class WebuploadPage : PhoneApplicationPage
    {
        /// <summary>
        /// The service the current run uploads to. It is None while the service list is showing and
        /// is set from the list index in listBoxSelection_Tap.
        /// </summary>
        enum Webservice
        {
            None,       
            Facebook,
            FlickR,
            Picasa,
            TwitPic
        };

        /// <summary>
        /// The step the page is waiting on. btnOk_Click and listBoxSelection_Tap branch on it, so
        /// each step must set it before it shows its controls.
        /// </summary>
        enum EngineState
        {
            None,
            AuthenticationWebsite,
            SelectAlbum,
            QueryAlbumName,
            QueryMessageText,
            SelectWebservice
        };

        /// <summary>
        /// Saved credentials per service, loaded in the constructor and empty when nothing was
        /// stored. The empty value is passed as is to the engine constructors. They are replaced
        /// and persisted only after a successful token check.
        /// </summary>
        string m_fbToken = "";
        string m_picasaToken = "";
        string m_flickrToken = "";
        string m_flickrSecret = "";
        string m_twitpicToken = "";
        string m_twitpicSecret = "";

        /// <summary>
        /// Last album id chosen per service. An empty value stands for the default album, because
        /// choosing "Default album" leaves m_albumId empty. TwitPic has no entry because it never
        /// shows albums.
        /// </summary>
        string m_facebookLastAlbumId = "";
        string m_flickrLastAlbumId = "";
        string m_picasaLastAlbumId = "";

        EngineState m_state;
        Webservice m_webservice = Webservice.TwitPic;
        /// <summary>
        /// Album the photo goes to, set by an album tap or by AlbumAdded. It is read only when
        /// UploadPhoto is called.
        /// </summary>
        string m_albumId = "";
        /// <summary>
        /// Engine for the selected service. It is replaced on each service choice, and all later
        /// callbacks come from it.
        /// </summary>
        WebserviceBase webEngine;

    
        

        public WebuploadPage()
        {
            m_state = EngineState.None;
            InitializeComponent();

            // Missing keys leave the field initializers' empty strings in place, so a first run
            // starts with no tokens and no remembered albums.
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            if (settings.Contains("m_fbToken"))
                m_fbToken = (string)settings["m_fbToken"];

            if (settings.Contains("m_facebookLastAlbumId"))
                m_facebookLastAlbumId = (string)settings["m_facebookLastAlbumId"];

            if (settings.Contains("m_flickrToken"))
                m_flickrToken = (string)settings["m_flickrToken"];

            if (settings.Contains("m_flickrSecret"))
                m_flickrSecret = (string)settings["m_flickrSecret"];

            if (settings.Contains("m_flickrLastAlbumId"))
                m_flickrLastAlbumId = (string)settings["m_flickrLastAlbumId"];

            if (settings.Contains("m_picasaToken"))
                m_picasaToken = (string)settings["m_picasaToken"];

            if (settings.Contains("m_picasaLastAlbumId"))
                m_picasaLastAlbumId = (string)settings["m_picasaLastAlbumId"];

            if (settings.Contains("m_twitpicToken"))
                m_twitpicToken = (string)settings["m_twitpicToken"];

            if (settings.Contains("m_twitpicSecret"))
                m_twitpicSecret = (string)settings["m_twitpicSecret"];
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Without an image nothing is written and startView is not called, so the service list
            // is never filled for this visit.
            if (MainPage.currentImage == null)
            {
                MessageBox.Show("The captured image could not be found. Please make sure that enough memory is available on your device.", "Image error", MessageBoxButton.OK);
                return;
            }

            /// save picture to be uploaded to iso storage
            string targetFilename = "webuploadimage.jpg";

            // The using block disposes the store after the file is written and closed.
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // The old file from an earlier upload is removed first, so the file holds only the
                // current image.
                if (storage.FileExists(targetFilename))
                    storage.DeleteFile(targetFilename);

                IsolatedStorageFileStream imageIsoFile = storage.CreateFile(targetFilename);
                // The encoding uses quality 85 and keeps the full pixel size. The file name must
                // stay the same as the one passed to UploadPhoto in btnOk_Click.
                Extensions.SaveJpeg(MainPage.currentImage, imageIsoFile, MainPage.currentImage.PixelWidth, MainPage.currentImage.PixelHeight, 0, 85);
                imageIsoFile.Close();
            }

            startView();

            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Resets the flow to its start: it clears the service and state and hides every message,
        /// browser, progress and button element. It is called after arrival, from handleFailure,
        /// and after each upload result.
        /// </summary>
        private void startView()
        {           
            m_webservice = Webservice.None;
            m_state = EngineState.None;
            
            textBlockMsg.Visibility = System.Windows.Visibility.Collapsed;        // make message elements invisible
            textBoxMsg.Visibility = System.Windows.Visibility.Collapsed;
            webBrowser1.Visibility = System.Windows.Visibility.Collapsed;
            progressBarUpload.Visibility = System.Windows.Visibility.Collapsed;
            textBlockProgress.Visibility = System.Windows.Visibility.Collapsed;
            btnOk.Visibility = System.Windows.Visibility.Collapsed;
            btnCancel.Visibility = System.Windows.Visibility.Collapsed;

            showWebserviceSelection();  
        }

        private void showWebserviceSelection()
        {
            m_state = EngineState.SelectWebservice;

            textBlockListboxHeader.Text = "Select a webservice:";

            /// define listbox content            
            List<StringTupple> list = new List<StringTupple>();
            list.Add(new StringTupple("Facebook", ""));
            list.Add(new StringTupple("FlickR", ""));
            list.Add(new StringTupple("Picasa", ""));
            list.Add(new StringTupple("TwitPic", ""));
            // The entries' order matches the index mapping in listBoxSelection_Tap: 0 Facebook, 1
            // FlickR, 2 Picasa, 3 TwitPic.
            listBoxSelection.ItemsSource = list;                            // define listboxcontent
            // With no preselection, a tap that selects nothing gives index -1, which the tap
            // handler treats by showing the list again.
            listBoxSelection.SelectedIndex = -1;                            // no element marked by default
            textBlockListboxHeader.Visibility = System.Windows.Visibility.Visible;
            listBoxSelection.Visibility = System.Windows.Visibility.Visible;     // make listbox selection visible        
        }

        /// <summary>
        /// Adds the key or overwrites it. Either way the change is held in memory until
        /// settings.Save() is called.
        /// </summary>
        public static void saveValueToIsolatedStore(IsolatedStorageSettings settings, string key, object value)
        {
            if (settings.Contains(key))
                settings[key] = value;
            else
                settings.Add(key, value);
        }

        /// <summary>
        /// Result of checkToken or loadTokenFromServer. On success the engine's token, and its
        /// secret where the engine has one, are copied back and persisted before the next step
        /// starts.
        /// </summary>
        private void webEngine_TockenChecked(bool result)
        {
            if (result)
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

                /// save new auth data to isolated storage
                if (m_webservice == Webservice.Facebook)
                {
                    m_fbToken = ((FacebookEngine)webEngine).m_token;                  
                    saveValueToIsolatedStore(settings, "m_fbToken", m_fbToken);
                }
                else if (m_webservice == Webservice.FlickR)
                {
                    m_flickrToken = ((FlickREngine)webEngine).m_token;
                    m_flickrSecret = ((FlickREngine)webEngine).m_secret;
                    saveValueToIsolatedStore(settings, "m_flickrToken", m_flickrToken);
                    saveValueToIsolatedStore(settings, "m_flickrSecret", m_flickrSecret);
                }
                else if (m_webservice == Webservice.Picasa)
                {
                    m_picasaToken = ((PicasaEngine)webEngine).m_token;                    
                    saveValueToIsolatedStore(settings, "m_picasaToken", m_picasaToken);
                }
                else if (m_webservice == Webservice.TwitPic)
                {
                    m_twitpicToken = ((TwitPicEngine)webEngine).m_token;
                    m_twitpicSecret = ((TwitPicEngine)webEngine).m_secret;                     
                    saveValueToIsolatedStore(settings, "m_twitpicToken", m_twitpicToken);
                    saveValueToIsolatedStore(settings, "m_twitpicSecret", m_twitpicSecret);
                }

                // Writes the updated tokens to storage, so the next construction of the page
                // starts already logged in.
                settings.Save();


                /// start album selection or message input
                if (m_webservice == Webservice.TwitPic)
                    queryMessageText();
                else                
                    webEngine.LoadAlbumList(); 
                
            }
            else
            {
                // The message box must run on the UI thread. OK repeats the token check with the
                // same engine, and Cancel goes back to the service list.
                this.Dispatcher.BeginInvoke(delegate()
                {
                    MessageBoxResult msg = MessageBox.Show("Authentication failed. Retry?", "Authentication error", MessageBoxButton.OKCancel);
                    if (msg == MessageBoxResult.OK)
                        webEngine.checkToken();
                    else
                        handleFailure();
                });
            }           
        }

        /// <summary>
        /// The single path for giving up: every cancel or declined retry restarts at the service
        /// selection.
        /// </summary>
        private void handleFailure()
        {            
            startView();
        }

        /// <summary>
        /// The engine asks for a login page. The browser and the OK and Cancel buttons are shown,
        /// and OK in the AuthenticationWebsite state then asks the engine to fetch the token.
        /// </summary>
        private void webEngine_OpenWebsite(string url)
        {            
            this.Dispatcher.BeginInvoke(delegate()
                {
                    m_state = EngineState.AuthenticationWebsite;

                    webBrowser1.IsScriptEnabled = true;
                    webBrowser1.Visibility = System.Windows.Visibility.Visible;
                    webBrowser1.Navigate(new Uri(url));

                    btnOk.Visibility = System.Windows.Visibility.Visible;
                    btnCancel.Visibility = System.Windows.Visibility.Visible;

                });
        }

        /// <summary>
        /// Shows the albums to choose from, or offers a retry when loading fails.
        /// </summary>
        private void webEngine_AlbumListLoaded(bool result)
        {
            this.Dispatcher.BeginInvoke(delegate()
                {
                    if (result == false)
                    {
                        MessageBoxResult msg = MessageBox.Show("Loading of photo album list failed. Retry?", "Error", MessageBoxButton.OKCancel);
                        if (msg == MessageBoxResult.OK)
                            webEngine.LoadAlbumList();
                        else
                            handleFailure();
                    }
                    else
                    {
                        int defaultSelection = 0;

                        // Every service but FlickR gets two fixed entries at the top, whose ids
                        // "-1_default" and "-1_add" are recognised in listBoxSelection_Tap. For
                        // FlickR, selection 0 is the first real album.
                        if (m_webservice != Webservice.FlickR)
                        {
                            webEngine.m_albumList.Insert(0, new StringTupple("Default album", "-1_default"));
                            webEngine.m_albumList.Insert(1, new StringTupple("Add album", "-1_add"));
                            defaultSelection = 0;               // default album selected by default
                        }

                        string lastUsedAlbumId = "";
                        // Preselects the remembered album. Example: with m_picasaLastAlbumId "abc"
                        // and the list [Default album, Add album, X, Y with id "abc"], the loop
                        // stops at i = 3. When no id matches, or the remembered id is empty, the
                        // selection stays 0.
                        for (int i = 0; i < webEngine.m_albumList.Count(); i++)
                        {
                            if (m_webservice == Webservice.Facebook)
                                lastUsedAlbumId = m_facebookLastAlbumId;

                            else if (m_webservice == Webservice.FlickR)
                                lastUsedAlbumId = m_flickrLastAlbumId;

                            else if (m_webservice == Webservice.Picasa)
                                lastUsedAlbumId = m_picasaLastAlbumId;

                            if (lastUsedAlbumId.Equals(webEngine.m_albumList[i].id ))
                            {
                                defaultSelection = i;
                                break;
                            }
                        }

                        // Only a FlickR list can be empty here, since the other services always
                        // have the two inserted entries. An empty list skips album choice and
                        // leaves m_albumId as it is.
                        if (webEngine.m_albumList.Count() == 0)
                        {
                            queryMessageText();
                            return;
                        }

                        // The state stays None while the list is refilled. It becomes SelectAlbum
                        // only once the albums and their preselection are in place, so only then
                        // is a tap read as an album choice.
                        m_state = EngineState.None;
                        textBlockListboxHeader.Text = "Select an album: ";
                        textBlockListboxHeader.Visibility = System.Windows.Visibility.Visible;
                        listBoxSelection.ItemsSource = webEngine.m_albumList;
                        listBoxSelection.SelectedIndex = defaultSelection;
                        listBoxSelection.Visibility = System.Windows.Visibility.Visible;
                        m_state = EngineState.SelectAlbum;
                    }
                });

            
        }

        /// <summary>
        /// The engine returns the id of the album it created. That id becomes both the upload
        /// target and the remembered album, and queryMessageText then persists it.
        /// </summary>
        private void webEngine_AlbumAdded(string result)
        {
            this.Dispatcher.BeginInvoke(delegate()
                {
                    m_albumId = result;

                    if (m_webservice == Webservice.Facebook)
                        m_facebookLastAlbumId = m_albumId;

                    else if (m_webservice == Webservice.FlickR)
                        m_flickrLastAlbumId = m_albumId;
                    
                    else if (m_webservice == Webservice.Picasa)
                        m_picasaLastAlbumId = m_albumId;

                    queryMessageText();
                });
           
        }

        /// <summary>
        /// Progress elements are hidden and a failure is reported. Success or failure, the flow
        /// restarts at the service list.
        /// </summary>
        private void webEngine_PhotoUploaded(bool result)
        {
            this.Dispatcher.BeginInvoke(delegate()
                {
                    progressBarUpload.Visibility = System.Windows.Visibility.Collapsed;
                    textBlockProgress.Visibility = System.Windows.Visibility.Collapsed;
                    if (result == false)
                    {
                        MessageBox.Show("Error while uploading photo!", "Error", MessageBoxButton.OK);
                    }
                    startView();
                });            
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            btnOk.Visibility = System.Windows.Visibility.Collapsed;          // hide buttons
            btnCancel.Visibility = System.Windows.Visibility.Collapsed;

            // Reached after the user finishes the login page. The engine's answer comes back
            // through TockenChecked.
            if (m_state == EngineState.AuthenticationWebsite)
            {                
                webBrowser1.Visibility = System.Windows.Visibility.Collapsed;           // hide webbrowser
                m_state = EngineState.None;
                webEngine.loadTokenFromServer();
            }
            else if (m_state == EngineState.QueryAlbumName)
            {
                textBlockMsg.Visibility = System.Windows.Visibility.Collapsed;        // keep elements invisible
                textBoxMsg.Visibility = System.Windows.Visibility.Collapsed;

                // The buttons stay hidden until AlbumAdded moves on to the message step.
                webEngine.AddAlbum(textBoxMsg.Text);                
                return;
            }
            else if (m_state == EngineState.QueryMessageText)
            {
                textBlockMsg.Visibility = System.Windows.Visibility.Collapsed;        // keep elements invisible
                textBoxMsg.Visibility = System.Windows.Visibility.Collapsed;

                string msg = textBoxMsg.Text;
                if (m_webservice == Webservice.TwitPic)
                {
                    // TwitPic messages are cut to 125 characters. For example, a 140-character
                    // text keeps only its first 125.
                    if (msg.Length > 125)
                    {
                        msg = msg.Substring(0, 125);
                    }
                }

                // This file name is the one written in OnNavigatedTo. An empty m_albumId means the
                // default album.
                webEngine.UploadPhoto("webuploadimage.jpg", m_albumId, msg);
                
            }
            
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {            
            handleFailure(); 
        }


        /// <summary>
        /// Shows the message entry and persists the last album ids of all three services. An album
        /// choice made just before therefore survives a restart even if the upload is cancelled.
        /// </summary>
        private void queryMessageText()
        {
            this.Dispatcher.BeginInvoke(delegate()
                {
                    m_state = EngineState.QueryMessageText;
                    // Multi-line input is allowed for the message, unlike the single-line album
                    // name in listBoxSelection_Tap.
                    textBoxMsg.AcceptsReturn = true;
                    textBlockMsg.Text = "Your message/image description:";
                    textBoxMsg.Text = "Posted with CameraFX http://s.example/camerafx";

                    textBlockMsg.Visibility = System.Windows.Visibility.Visible;
                    textBoxMsg.Visibility = System.Windows.Visibility.Visible;
                    btnOk.Visibility = System.Windows.Visibility.Visible;
                    btnCancel.Visibility = System.Windows.Visibility.Visible;

                    IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

                    saveValueToIsolatedStore(settings, "m_facebookLastAlbumId", m_facebookLastAlbumId);
                    saveValueToIsolatedStore(settings, "m_flickrLastAlbumId", m_flickrLastAlbumId);
                    saveValueToIsolatedStore(settings, "m_picasaLastAlbumId", m_picasaLastAlbumId);

                    settings.Save();
                });
            
        }

        private void listBoxSelection_Tap(object sender, GestureEventArgs e)
        {
            // The list is hidden before the state is checked. Each branch must show whatever comes
            // next, or show the list again.
            textBlockListboxHeader.Visibility = System.Windows.Visibility.Collapsed;
            listBoxSelection.Visibility = System.Windows.Visibility.Collapsed;
            e.Handled = true;

            if (m_state == EngineState.SelectAlbum)
            {
                StringTupple selTupple = (StringTupple)(listBoxSelection.SelectedItem);
                m_albumId = "";
                // "-1_add" asks for a new album name. OK in the QueryAlbumName state then calls
                // AddAlbum with the typed text.
                if (selTupple.id.Equals("-1_add"))
                {
                    m_state = EngineState.QueryAlbumName;
                    textBoxMsg.AcceptsReturn = false;
                    textBlockMsg.Text = "New album name:";
                    textBoxMsg.Text = "CameraFX album 1";

                    textBlockMsg.Visibility = System.Windows.Visibility.Visible;
                    textBoxMsg.Visibility = System.Windows.Visibility.Visible;
                    btnOk.Visibility = System.Windows.Visibility.Visible;
                    btnCancel.Visibility = System.Windows.Visibility.Visible;
                    return;
                }
                else if (selTupple.id.Equals("-1_default"))
                    selTupple.id = "";
                else
                {
                    m_albumId = selTupple.id;
                }

                if(m_webservice == Webservice.Facebook)
                    m_facebookLastAlbumId = m_albumId;

                else if(m_webservice == Webservice.FlickR)
                    m_flickrLastAlbumId = m_albumId;

                else if(m_webservice == Webservice.Picasa)
                    m_picasaLastAlbumId = m_albumId;

                queryMessageText();
            }
            else if (m_state == EngineState.SelectWebservice)
            {
                // SelectedIndex is -1 when the tap selected nothing. In that case the list is
                // shown again and no engine is created.
                int index = listBoxSelection.SelectedIndex;
                if (index == 0)                
                    m_webservice = Webservice.Facebook;
                    
                else if (index == 1)                
                    m_webservice = Webservice.FlickR;
                                            
                else if (index == 2)
                    m_webservice = Webservice.Picasa;

                else if (index == 3)
                    m_webservice = Webservice.TwitPic;
                else
                {
                    textBlockListboxHeader.Visibility = System.Windows.Visibility.Visible;
                    listBoxSelection.Visibility = System.Windows.Visibility.Visible;
                    return;
                }


                // Each engine starts with the stored token, and the stored secret where one
                // exists. An empty value leads the engine either to report a failed check or to
                // open the login page.
                if (m_webservice == Webservice.Facebook)
                    webEngine = new FacebookEngine(m_fbToken, "YOUR_FACEBOOK_APP_ID", "http://webservices.example/fbauth_camfx.php?sid");
                else if (m_webservice == Webservice.FlickR)
                    webEngine = new FlickREngine(m_flickrToken, m_flickrSecret, "YOUR_FLICKR_API_KEY", "YOUR_FLICKR_API_SECRET", "http://webservices.example/flickr_camfx.php");
                else if (m_webservice == Webservice.Picasa)
                    webEngine = new PicasaEngine(m_picasaToken, "YOUR_GOOGLE_CLIENT_ID", "YOUR_GOOGLE_CLIENT_SECRET", "http://webservices.example/picasa_camfx.php");
                else if (m_webservice == Webservice.TwitPic)
                    webEngine = new TwitPicEngine(m_twitpicToken, m_twitpicSecret, "YOUR_TWITPIC_API_KEY", "YOUR_TWITTER_CONSUMER_KEY", "YOUR_TWITTER_CONSUMER_SECRET", "http://webservices.example/twitpic_camfx.php");

                // These handlers link the engine's asynchronous results to the page's steps.
                // checkToken must come after them so that its first result is received.
                webEngine.TockenChecked += new WebserviceBase.BoolEventHandler(webEngine_TockenChecked);
                webEngine.OpenWebsite += new WebserviceBase.StringEventHandler(webEngine_OpenWebsite);
                webEngine.AlbumListLoaded += new WebserviceBase.BoolEventHandler(webEngine_AlbumListLoaded);
                webEngine.AlbumAdded += new WebserviceBase.StringEventHandler(webEngine_AlbumAdded);
                webEngine.PhotoUploaded += new WebserviceBase.BoolEventHandler(webEngine_PhotoUploaded);
                webEngine.UploadProgress += new WebserviceBase.UploadProgressEventHandler(webEngine_UploadProgress);
                webEngine.checkToken();
            }
        }

        /// <summary>
        /// The first call, with started true, sets the bar's range. Later calls only move the value
        /// and the text.
        /// </summary>
        private void webEngine_UploadProgress(bool started, long total, long progress)
        {
            this.Dispatcher.BeginInvoke(delegate()
            {
                if (started)
                {
                    progressBarUpload.Maximum = total;
                    progressBarUpload.Minimum = 0;
                    progressBarUpload.Visibility = System.Windows.Visibility.Visible;
                    textBlockProgress.Visibility = System.Windows.Visibility.Visible;
                }
                progressBarUpload.Value = progress;
                // Integer division gives whole kilobytes. Example: progress 300000 and total
                // 1048576 show "Uploading 292 of 1024kb."
                textBlockProgress.Text = string.Format("Please wait. Uploading {0:d} of {1:d}kb.", (int)(progress /1024), (int)(total /1024));                
            });
        }
    }
}
