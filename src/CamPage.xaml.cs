/*
 * Shows a camera's picture by downloading still images one after another, so each finished
 * download starts the next while the live loop runs. An archive mode replaces that loop: it
 * fetches a list of stored images and cycles through them with its own client, and the three
 * buttons change roles between the two modes. The running, archiveDisplayed and archiveRunning
 * flags decide which completion handler keeps its chain going, so Stop or StopArchive must clear
 * them before another loop starts. Drag gestures and list selections send pan, tilt and
 * camera-change commands, and the snapshot button saves one downloaded image to the media library.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework.Media;

namespace MyWebcam
{
   public partial class CamPage : PhoneApplicationPage
   {
      // Hold the current image URL
      private string imgURL;
      /// <summary>
      /// URL of the archive image being fetched, rebuilt from archiveComponents and
      /// archiveFiles[archiveIndex] before each request.
      /// </summary>
      private string arcURL;
      /// <summary>
      /// Client for the live loop, created lazily by Start with credentials and set to null by
      /// Stop, so the next Start builds a fresh one.
      /// </summary>
      private WebClient webClient;
      /// <summary>
      /// Client for archive images, created lazily and set to null by StopArchive after cancelling.
      /// </summary>
      private WebClient arcClient;
      private MultiCamViewModel mcvm;
      /// <summary>
      /// Relative image paths filled by ParseArchive; archiveIndex steps through them and wraps
      /// back to zero.
      /// </summary>
      private string[] archiveFiles;
      /// <summary>
      /// Semicolon-separated fields of the archive list response; fields 0 and 1 give the host and
      /// port used by BuildArcURL.
      /// </summary>
      private string[] archiveComponents;
      public string[] camNames;
      /// <summary>
      /// True while the live loop should continue; OnWebClientOpenReadCompleted only calls Start
      /// again when it is set.
      /// </summary>
      private bool running;
      private bool local;
      private bool direct;
      /// <summary>
      /// Set when a live request fails without being cancelled; after that BuildURL uses fields 1
      /// to 3 instead of the local or direct addresses, until the next page load resets it.
      /// </summary>
      private bool directfailed;
      private bool archive;
      private bool showPTZ;
      /// <summary>
      /// True once the archive list response has been handled and the buttons show archive roles;
      /// cleared by the next completed live image.
      /// </summary>
      private bool archiveDisplayed;
      private bool archiveRunning;
      private int archiveIndex;

      public CamPage ()
      {
         InitializeComponent ();
         // The title comes from field 0 of App.SelectedCamera, so a camera must be selected before
         // this page is created.
         CamTitle.Text = App.SelectedCamera [0];

         // Handle page events
         Loaded += new RoutedEventHandler (CamPage_Loaded);
         Unloaded += new RoutedEventHandler (CamPage_Unloaded);
      }

      private void CamPage_Loaded (object sender, RoutedEventArgs e)
      {
         // Every mode flag is reset on each load, so returning to the page derives them again from
         // the selected camera's fields.
         running = false;
         local = false;
         direct = false;
         directfailed = false;
         archive = false;
         showPTZ = false;

         // The local address is used when fields 8 and 11 hold equal strings.
         if (App.SelectedCamera [8].Equals (App.SelectedCamera [11])) {
            local = true;
         }

         // Field 18 exists only when the array has 19 entries, so the length is checked first to
         // avoid an index error on shorter arrays.
         if (App.SelectedCamera.Length == 19) {
            if (App.SelectedCamera [18].Equals ("4")) {
               direct = true;
            }
         }

         if (App.SelectedCamera [13].Equals (Constants.ONE)) {
            archive = true;
         }

         if (archive) {
            butArchive.Visibility = System.Windows.Visibility.Visible;
         } else {
            butArchive.Visibility = System.Windows.Visibility.Collapsed;
         }

         if (App.SelectedCamera [4].Equals (Constants.ONE)) {
            showPTZ = true;
         }

         if (showPTZ) {
            imgPTZ.Visibility = System.Windows.Visibility.Visible;
         } else {
            imgPTZ.Visibility = System.Windows.Visibility.Collapsed;
         }

         String camType = App.SelectedCamera [12];
         // short.Parse throws on a non-numeric field 12. For example "52" gives 52, which is at
         // least 50, so the camera names are downloaded.
         Int32 camNo = short.Parse (camType);

         // This is a Multicam so download the cam names.
         if (camNo >= 50) {
            GetCamNames (App.SelectedCamera [15]);
         }

         // Hide the Multicam button and list until the cam names are retrieved
         butCams.Visibility = System.Windows.Visibility.Collapsed;
         // Only OnCamNamesWebClientOpenReadCompleted shows the button again, so cameras with a
         // type below 50 never get it.
         MultiCamList.Visibility = System.Windows.Visibility.Collapsed;

         // Load the snapshot image
         Start ();
      }

      /// <summary>
      /// Only the loop that matches the current mode is stopped.
      /// </summary>
      void CamPage_Unloaded (object sender, RoutedEventArgs e)
      {
         // Stop loading images if navigating away from the page.
         if (archiveDisplayed) {
            StopArchive ();
         } else {
            Stop ();
         }
      }

      // Callback for asynchronous gets used for requesting.
      private void OnArcClientOpenReadCompleted (object sender, OpenReadCompletedEventArgs args)
      {
         // The image is replaced only on success; a failed request leaves the last frame but still
         // moves the loop on below.
         if (!args.Cancelled && args.Error == null) {
            BitmapImage bmp = new BitmapImage ();
            bmp.SetSource (args.Result);
            camImage.Source = bmp;
         }

         // StopArchive clears archiveRunning, so a paused or cancelled chain ends here. With three
         // files the index goes 0, 1, 2 and then back to 0.
         if (archiveRunning) {
            // Move to next image, loop round if neccesary
            archiveIndex++;
            if (archiveIndex == archiveFiles.Length) {
               archiveIndex = 0;
            }

            // Start downloading the next archive image
            StartArchive ();
         }
      }

      /// <summary>
      /// Handles the archive list: it parses the list, fetches the first image and switches the
      /// buttons to archive roles.
      /// </summary>
      private void OnArcListWebClientOpenReadCompleted (object sender, OpenReadCompletedEventArgs args)
      {
         if (!args.Cancelled && args.Error == null) {

            // Read the archive contents.
            StreamReader reader = new StreamReader (args.Result);
            String archiveList = reader.ReadToEnd ();
            reader.Close ();

            // Parse the archive data and save it in local variables
            ParseArchive (archiveList);

            // An empty archive has no image to download
            if (!archiveList.Equals ("empty")) {
               // Create a new client for downloading the first archived image
               if (arcClient == null) {
                  arcClient = new WebClient ();
                  arcClient.OpenReadCompleted += new OpenReadCompletedEventHandler (OnArcClientOpenReadCompleted);
               }

               arcURL = BuildArcURL ();
               // archiveRunning stays false here, so this request shows one image without
               // chaining; the play button (butSnap) calls StartArchive to begin cycling.
               arcClient.OpenReadAsync (new Uri (arcURL));
            }

         } else {

            butSnap.IsEnabled = false;
            MessageBox.Show ("Unable to download snapshot. Please check your Internet connection and try again.");
         }

         // Switch buttons to the archive controls
         butSnap.Background = Constants.GetBrushResource ("/MyWebcam;component/Images/play.png");
         butArchive.Background = Constants.GetBrushResource ("/MyWebcam;component/Images/live.png");
         butCams.Background = Constants.GetBrushResource ("/MyWebcam;component/Images/pause.png");

         archiveDisplayed = true;
      }

      /// <summary>
      /// Leaving the archive stops its client, shows the loading image and restarts the live loop.
      /// Entering it stops the live loop first, so its handler does not call Start again.
      /// </summary>
      private void OnButArchiveClick (object sender, EventArgs args)
      {
         if (archiveDisplayed) {
            StopArchive ();
            CloseArchive ();
            Start ();
         } else {
            Stop ();
            OpenArchive ();
            GetArchive ();
         }
      }

      /// <summary>
      /// In live mode this toggles the camera list; in archive mode it pauses cycling.
      /// </summary>
      private void OnButCamsClick (object sender, EventArgs args)
      {
         if (!archiveDisplayed) {
            if (MultiCamList.Visibility == Visibility.Visible) {
               MultiCamList.Visibility = System.Windows.Visibility.Collapsed;
            } else {
               MultiCamList.Visibility = System.Windows.Visibility.Visible;
            }
         } else if (archiveRunning) {
            StopArchive ();
         }
      }

      /// <summary>
      /// In live mode this fetches one image and saves it; in archive mode it resumes cycling if
      /// paused.
      /// </summary>
      private void OnButSnapClick (object sender, EventArgs args)
      {
         if (!archiveDisplayed) {
            NetworkCredential credentials = new NetworkCredential (App.Username, App.Password);

            // A local client, separate from the field, so the save request does not disturb the
            // live loop's client.
            WebClient webClient = new WebClient ();
            webClient.OpenReadCompleted += new OpenReadCompletedEventHandler (OnSnapshotWebClientOpenReadCompleted);
            webClient.Credentials = credentials;

            imgURL = BuildURL ();
            webClient.OpenReadAsync (new Uri (imgURL));
         } else if (!archiveRunning) {

            StartArchive ();
         }
      }

      private void OnCamListSelectionChanged (object sender, EventArgs args)
      {
         // Setting SelectedIndex to -1 below raises this event again; this check ignores that
         // second call.
         if (MultiCamList.SelectedIndex >= 0) {

            WebClient cams = new WebClient ();
            cams.OpenReadCompleted += new OpenReadCompletedEventHandler (OnChangeCamWebClientOpenReadCompleted);
            // The zero-based list position is sent as the camera number, together with the
            // username and field 15.
            String uri = BuildCommandURL (string.Format (Constants.API_CAM_CHANGE, App.Username, App.SelectedCamera [15], MultiCamList.SelectedIndex));
            cams.OpenReadAsync (new Uri (uri));

            MultiCamList.Visibility = System.Windows.Visibility.Collapsed;
            MultiCamList.SelectedIndex = -1;
         }
      }

      // Handle the file result for the cam names.
      private void OnCamNamesWebClientOpenReadCompleted (object sender, OpenReadCompletedEventArgs args)
      {
         if (!args.Cancelled && args.Error == null) {
            StreamReader reader = new StreamReader (args.Result);
            String contents = reader.ReadToEnd ();
            reader.Close ();

            // Split the list into good names and create a new array
            char[] delimiter = { ';' };
            // Empty entries are dropped, so "Front;Back;;Yard;" gives three names.
            camNames = contents.Split (delimiter, StringSplitOptions.RemoveEmptyEntries);

            // Create the ViewModel and populate it.
            mcvm = new MultiCamViewModel (camNames);
            mcvm.LoadData ();
            // The camera list binds to this view model through the page's DataContext.
            DataContext = mcvm;

            // Enable the button after the names have been loaded
            butCams.Visibility = System.Windows.Visibility.Visible;
         } else {
            MessageBox.Show ("Unable to download cam names. Please check your Internet connection and try again." + args.Error.StackTrace);
         }
      }

      // Handle the result for changing the cam.
      private void OnChangeCamWebClientOpenReadCompleted (object sender, OpenReadCompletedEventArgs args)
      {
         // Also used as the completion handler for Move; only failures are reported to the user.
         if (!args.Cancelled && args.Error == null) {
            // Nothing to do on success.
         } else {
            MessageBox.Show ("Unable to change cam. Please check your Internet connection and try again.");
         }
      }

      // Handle the manipulation event to perform panning and tilting
      private void OnImageManipulationCompleted (object sender, ManipulationCompletedEventArgs args)
      {
         // Get the current drag translation
         Point point = args.TotalManipulation.Translation;
         // Codes: 0 means no move, 1 means beyond +100 pixels on that axis, 2 means beyond -100. A
         // drag of (150, -30) sets pan to 1 and tilt to 0, so only Move("pan_left") is sent.
         int pan = 0;
         int tilt = 0;

         // X has moved right more than 100 pixels
         if (point.X > 100) {
            pan = 1;
         } else if (point.X < -100) {
            pan = 2;
         }

         // Y has moved down more than 100 pixels
         if (point.Y > 100) {
            tilt = 1;
         } else if (point.Y < -100) {
            tilt = 2;
         }

         // Send delta
         switch (pan) {
         case 1:
            Move ("pan_left");
            break;
         case 2:
            Move ("pan_right");
            break;
         default:
            break;
         }

         // Pan and tilt are checked separately, so a diagonal drag past both thresholds sends two
         // commands.
         switch (tilt) {
         case 1:
            Move ("tilt_up");
            break;
         case 2:
            Move ("tilt_down");
            break;
         default:
            break;
         }

         // The event is marked handled before it is passed to the base page.
         args.Handled = true;
         base.OnManipulationCompleted (args);
      }

      // Handle the result from the snapshot and save it to the roll
      private void OnSnapshotWebClientOpenReadCompleted (object sender, OpenReadCompletedEventArgs args)
      {
         if (!args.Cancelled && args.Error == null) {
            // The library is disposed after the save; every snapshot is saved under the same name.
            using (MediaLibrary library = new MediaLibrary ()) {
               library.SavePicture ("Snapshot.jpg", args.Result);
            }

            // Let the user know it worked
            MessageBox.Show ("Successfully saved the snapshot.");
         } else {
            MessageBox.Show ("Unable to download snapshot. Please check your Internet connection and try again.");
         }
      }

      // Callback for asynchronous live image downloads.
      private void OnWebClientOpenReadCompleted (object sender, OpenReadCompletedEventArgs args)
      {
         // Handler for the live loop; it also finishes the switch back from archive mode.
         if (!args.Cancelled && args.Error == null) {
            try {
               BitmapImage bmp = new BitmapImage ();

               if (args.Result != null) {
                  bmp.SetSource (args.Result);
               }

               // Set the image source.
               if (bmp != null) {
                  camImage.Source = bmp;
               }
            } catch (Exception) {
            }
         } else if (!args.Cancelled) {
            // Cancelled requests from Stop are excluded, so stopping the loop does not switch
            // BuildURL to the fallback address.
            directfailed = true;
         }

         // Switch buttons if necessary
         if (archiveDisplayed) {
            butSnap.Background = Constants.GetBrushResource ("/MyWebcam;component/Images/snap.png");
            butArchive.Background = Constants.GetBrushResource ("/MyWebcam;component/Images/archive.png");
            butCams.Background = Constants.GetBrushResource ("/MyWebcam;component/Images/multicam.png");

            butSnap.IsEnabled = true;
            archiveDisplayed = false;
         }

         // Ask for the next image from the camera
         if (running) {
            // Each completion starts the next request, so only one live request is in flight at a
            // time.
            Start ();
         }
      }

      // Build archive URI to download the first image
      private String BuildArcURL ()
      {
         StringBuilder sb = new StringBuilder ();
         sb.Append ("http://");
         sb.Append (archiveComponents [0]);
         sb.Append (':');
         sb.Append (archiveComponents [1]);
         sb.Append (Uri.EscapeUriString (archiveFiles [archiveIndex]));
         return sb.ToString ();
      }

      // Build archive URI to get the archive list.
      private String BuildArcListURL ()
      {
         StringBuilder sb = new StringBuilder ();
         sb.Append ("http://");
         sb.Append (App.SelectedCamera [1]);
         sb.Append (':');
         sb.Append (App.SelectedCamera [2]);
         sb.Append (App.SelectedCamera [14]);
         sb.Append ("&rdm=");
         // The time of day changes on every call, so caches do not return an old response.
         sb.Append (DateTime.Now.TimeOfDay);
         return sb.ToString ();
      }

      private String BuildCamNamesURL (String uri)
      {
         StringBuilder sb = new StringBuilder ();
         // Camera names come from a fixed server, not from the camera's own address.
         sb.Append ("http://www.webcamserver.example");
         sb.Append (uri);
         sb.Append ("&rdm=");
         sb.Append (DateTime.Now.TimeOfDay);
         return sb.ToString ();
      }

      /// <summary>
      /// The command must already contain a query string, because "&amp;rdm=" is appended after it.
      /// </summary>
      private String BuildCommandURL (String cmd)
      {
         StringBuilder sb = new StringBuilder ();
         sb.Append ("http://");
         sb.Append (App.SelectedCamera [1]);
         sb.Append (':');
         sb.Append (App.SelectedCamera [2]);
         sb.Append (cmd);
         sb.Append ("&rdm=");
         sb.Append (DateTime.Now.TimeOfDay);
         return sb.ToString ();
      }

      // Build the complete URI for the snapshots
      private String BuildURL ()
      {
         StringBuilder sb = new StringBuilder ();

         // First component is HTTP header
         sb.Append ("http://");

         // The order sets priority: a failed direct request overrides local, and local overrides
         // direct. The local and direct forms start the query with "?rdm=", while the others
         // extend the query in field 3 with "&rdm=".
         if (directfailed) {
            sb.Append (App.SelectedCamera [1]);
            sb.Append (':');
            sb.Append (App.SelectedCamera [2]);
            sb.Append (App.SelectedCamera [3]);
            sb.Append ("&rdm=");
         } else if (local) {
            sb.Append (App.SelectedCamera [9]);
            sb.Append (':');
            sb.Append (App.SelectedCamera [10]);
            sb.Append (Constants.API_DIRECT_IMG_URI);
            sb.Append ("?rdm=");
         } else if (direct) {
            sb.Append (App.SelectedCamera [8]);
            sb.Append (':');
            sb.Append (App.SelectedCamera [10]);
            sb.Append (Constants.API_DIRECT_IMG_URI);
            sb.Append ("?rdm=");
         } else {
            sb.Append (App.SelectedCamera [1]);
            sb.Append (':');
            sb.Append (App.SelectedCamera [2]);
            sb.Append (App.SelectedCamera [3]);
            sb.Append ("&rdm=");
         }

         // Final piece is a time stamp to prevent caching
         sb.Append (DateTime.Now.TimeOfDay);
         return sb.ToString ();
      }

      private void CloseArchive ()
      {
         // A loading placeholder stays until the first live image arrives.
         camImage.Source = Constants.GetBitmapResource ("/MyWebcam;component/Images/webcam_loading.png");
      }

      private void GetArchive ()
      {
         // A new client is made for each list request, separate from the archive image client.
         WebClient webClient = new WebClient ();
         webClient.OpenReadCompleted += new OpenReadCompletedEventHandler (OnArcListWebClientOpenReadCompleted);
         String uri = BuildArcListURL ();
         webClient.OpenReadAsync (new Uri (uri));
      }

      private void GetCamNames (String camID)
      {
         WebClient webClient = new WebClient ();
         webClient.OpenReadCompleted += new OpenReadCompletedEventHandler (OnCamNamesWebClientOpenReadCompleted);
         String uri = string.Format (Constants.API_CAM_NAMES, camID);
         webClient.OpenReadAsync (new Uri (BuildCamNamesURL (uri)));
      }

      // Send a command to the camera to perform a pan or tilt.
      private void Move (String command)
      {
         // Send the command
         WebClient webClient = new WebClient ();
         webClient.OpenReadCompleted += new OpenReadCompletedEventHandler (OnChangeCamWebClientOpenReadCompleted);
         // The command is field 6, then the move name, then '|' and field 15.
         String uri = BuildCommandURL (App.SelectedCamera [6] + command + '|' + App.SelectedCamera [15]);
         webClient.OpenReadAsync (new Uri (uri));
      }

      private void OpenArchive ()
      {
         camImage.Source = Constants.GetBitmapResource ("/MyWebcam;component/Images/loading_archive.png");
      }

      /// <summary>
      /// Fills archiveComponents and archiveFiles from the list response, or shows the
      /// empty-archive state.
      /// </summary>
      private void ParseArchive (String archiveList)
      {
         // The archive is either empty or has stuff in it.
         if (archiveList.Equals ("empty")) {

            // Show the image
            camImage.Source = Constants.GetBitmapResource ("/MyWebcam;component/Images/archive_empty.png");

            // Disable sanpshot button
            butSnap.IsEnabled = false;

         } else {

            char[] bar = { '|' };
            char[] sc = { ';' };
            String[] fc = null;

            // Split out the HTTP server component and the file component
            archiveComponents = archiveList.Split (sc, StringSplitOptions.RemoveEmptyEntries);

            // With five fields the names are in field 4, and fields 2 and 3 fill the path after an
            // empty first argument. Otherwise the names are read from field 5, and fields 3, 2 and
            // 4 fill the path.
            if (archiveComponents.Length == 5) {

               // Have a list of filenames
               fc = archiveComponents [4].Split (bar, StringSplitOptions.RemoveEmptyEntries);

               // Create the file array using the indiviual date parts
               archiveFiles = new String[fc.Length];
               for (int i = 0; i < fc.Length; i++) {
                  archiveFiles [i] = String.Format (Constants.API_ARC_PATH, "", archiveComponents [2], archiveComponents [3], fc [i]);
               }

            } else {

               fc = archiveComponents [5].Split (bar, StringSplitOptions.RemoveEmptyEntries);

               // Create the file array using the individual segments
               archiveFiles = new String[fc.Length];
               for (int i = 0; i < fc.Length; i++) {
                  archiveFiles [i] = String.Format (Constants.API_ARC_PATH, archiveComponents [3], archiveComponents [2], archiveComponents [4], fc [i]);
               }
            }

            // Each new list starts from its first image, and play is enabled again after an empty
            // archive.
            archiveIndex = 0;
            butSnap.IsEnabled = true;
         }
      }

      private void StartArchive ()
      {
         // Create a new client for downloading the first archived image
         if (arcClient == null) {
            arcClient = new WebClient ();
            arcClient.OpenReadCompleted += new OpenReadCompletedEventHandler (OnArcClientOpenReadCompleted);
         }

         arcURL = BuildArcURL ();
         arcClient.OpenReadAsync (new Uri (arcURL));

         // Set after the request starts; OnArcClientOpenReadCompleted checks it to decide whether
         // to queue the next image.
         archiveRunning = true;
      }

      // Start downloading images
      private void Start ()
      {
         if (webClient == null) {
            NetworkCredential credentials = new NetworkCredential (App.Username, App.Password);

            webClient = new WebClient ();
            webClient.OpenReadCompleted += new OpenReadCompletedEventHandler (OnWebClientOpenReadCompleted);
            webClient.Credentials = credentials;
         }

         // Create image URL with time stamp to prevent caching
         imgURL = BuildURL ();
         webClient.OpenReadAsync (new Uri (imgURL));
         running = true;
      }

      private void StopArchive ()
      {
         if (arcClient != null) {
            // The cancelled request still completes; when its handler runs, it finds
            // archiveRunning false and does not start another request.
            arcClient.CancelAsync ();
            arcClient = null;
         }

         archiveRunning = false;
      }

      // Stop downloading images.
      private void Stop ()
      {
         // Cleared first, so a request that is already completing does not call Start again.
         running = false;

         if (webClient != null) {
            webClient.CancelAsync ();
            webClient = null;
         }
      }
   }
}
