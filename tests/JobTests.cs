/*
 * Drives the phone app end to end: each test types, taps, selects and swipes through Phone.Do,
 * then polls pages, controls and captured console output until the expected state appears. One
 * in-process WebcamService serves the data folder and is set as the default web proxy, so requests
 * that use that proxy reach it. Its Log records each request, and Served counts those entries to
 * prove what was fetched and when fetching stopped. The proxy, console writer, service log and
 * phone state are process-wide and shared by every test, which is why test parallelization is
 * turned off.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using MyWebcam.Data;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace MyWebcam.Tests
{
   // Each job through the pages as App joins them, against the service replacement in-process.
   public class JobTests
   {
      /// <summary>
      /// Collects everything written to the console since the static constructor ran and is never
      /// cleared, so Said can match text written by an earlier test as well as the current one.
      /// </summary>
      private static readonly StringWriter output = new StringWriter ();
      /// <summary>
      /// Folder of files the service serves; tests also read these same files as the expected
      /// bytes.
      /// </summary>
      private static readonly string data = Path.Combine (AppContext.BaseDirectory, "data");
      private static readonly WebcamService service = new WebcamService (data);

      /// <summary>
      /// Runs once before any test uses the class. The proxy address is built from service.Port
      /// rather than the 0 passed to Start, so it follows whatever port the service reports after
      /// starting.
      /// </summary>
      static JobTests ()
      {
         service.Start (0);
         WebRequest.DefaultWebProxy = new WebProxy ("http://127.0.0.1:" + service.Port);
         Console.SetOut (output);
      }

      /// <summary>
      /// Checks up to 100 times, first at once and then every 100 ms, which is about 9.9 s in total
      /// and matches the failure message. The condition runs through the dispatcher's Invoke so
      /// that controls are read on the UI thread; the assert fails the test if the condition never
      /// turns true.
      /// </summary>
      private static void Until (Func<bool> condition)
      {
         bool done = false;
         for (int i = 0; i < 100 && !done; i++) {
            Thread.Sleep (i == 0 ? 0 : 100);
            Deployment.Current.Dispatcher.Invoke (() => done = condition ());
         }
         Assert.True (done, "the page did not get there in 10 s");
      }

      private static T Find<T> (string name)
      {
         // A name that resolves to another type throws InvalidCastException instead of returning
         // null.
         return (T) Phone.Find (name);
      }

      private static void Said (string message)
      {
         Until (() => output.ToString ().Contains (message));
      }

      /// <summary>
      /// Matches substrings, so "image.php?cam=1" would also count requests for cam=10. Tests that
      /// mean cam 1 therefore pass "image.php?cam=1&amp;" with the trailing separator.
      /// </summary>
      private static int Served (string request)
      {
         return service.Log.Count (line => line.Contains (request));
      }

      /// <summary>
      /// Passes once the bitmap on camImage holds exactly the bytes of the given data file, which
      /// proves which download is on screen.
      /// </summary>
      private static void Shows (string image)
      {
         byte[] bytes = File.ReadAllBytes (Path.Combine (data, image));
         Until (() => (Find<Image> ("camImage").Source as BitmapImage).Bytes.SequenceEqual (bytes));
      }

      private static void ShowsResource (string name, string image)
      {
         Until (() => {
            object element = Phone.Find (name);
            // The element is either an Image or a Button whose background is an ImageBrush. Both
            // are checked by the end of the source URI, which suits bundled images that have no
            // bytes to compare.
            ImageSource source = element is Image ? ((Image) element).Source : ((ImageBrush) ((Button) element).Background).ImageSource;
            return ((BitmapImage) source).UriSource.OriginalString.EndsWith (image);
         });
      }

      /// <summary>
      /// Restarts the app on the login page and taps login without waiting, so each caller waits
      /// for the outcome it expects.
      /// </summary>
      private static void Login (string user, string pass)
      {
         Phone.Start ();
         Phone.Do ("type txtUser " + user);
         Phone.Do ("type txtPass " + pass);
         Phone.Do ("tap butLogin");
      }

      private static void OpenCam (string name)
      {
         Login ("demo", "demo123");
         Until (() => Phone.Page is MyCamPage);
         // The list index is the position of the cam whose first field equals the name, in
         // App.MyCams.Values order; an unknown name gives -1.
         Phone.Do ("select CamList " + App.MyCams.Values.ToList ().FindIndex (cam => cam [0] == name));
         Until (() => Phone.Page is CamPage);
      }

      [Fact]
      public void LoginFillsMyCamsAndOpensMyCamPage ()
      {
         Login ("demo", "demo123");
         Until (() => Phone.Page is MyCamPage);
         // Cam names must appear in the service's order, with the name in each entry's first
         // field.
         Assert.Equal (new[] { "Garden", "House", "Shed", "Barn", "Kitchen", "Porch" }, App.MyCams.Values.Select (cam => cam [0]));
      }

      [Fact]
      public void LoginShowsEachErrorOfTheService ()
      {
         // Each row holds the user, the password and the message the app must write for that
         // reply.
         string[,] cases = {
            { "demo", "", "Login has missing fields." },
            { "demo", "wrong", "The username and/or password was not found." },
            { "empty", "empty123", "There are no cameras setup for this account." },
            { "away", "away123", "Your camera(s) are currently offline." },
            { "new", "new123", "Your account is not registered." } };
         for (int i = 0; i < cases.GetLength (0); i++) {
            Login (cases [i, 0], cases [i, 1]);
            Said (cases [i, 2]);
            // Waits for the busy indicator to hide before checking that a failed login stays on
            // MainPage.
            Until (() => Find<ProgressBar> ("customIndeterminateProgressBar").Visibility == Visibility.Collapsed);
            Assert.IsType<MainPage> (Phone.Page);
         }

         // Binding to port 0 lets the system pick a free loopback port. Stopping the listener
         // leaves nothing there, so the login request cannot connect. The finally block restores
         // the proxy so later tests reach the service again.
         TcpListener closed = new TcpListener (IPAddress.Loopback, 0);
         closed.Start ();
         IWebProxy proxy = WebRequest.DefaultWebProxy;
         WebRequest.DefaultWebProxy = new WebProxy ("http://127.0.0.1:" + ((IPEndPoint) closed.LocalEndpoint).Port);
         closed.Stop ();
         try {
            Login ("demo", "demo123");
            Said ("Error connecting to login page.");
         } finally {
            WebRequest.DefaultWebProxy = proxy;
         }
      }

      [Fact]
      public void SaveDetailsKeepsTheLoginForTheNextStart ()
      {
         Phone.Start ();
         Phone.Do ("type txtUser demo");
         Phone.Do ("type txtPass demo123");
         // chkSave is ticked before login so that the next Start refills both fields and the box.
         // Unticking it and starting again must leave them empty.
         Phone.Do ("tap chkSave");
         Phone.Do ("tap butLogin");
         Until (() => Phone.Page is MyCamPage);

         Phone.Start ();
         Until (() => Find<TextBox> ("txtUser").Text == "demo" && Find<PasswordBox> ("txtPass").Password == "demo123" && Find<CheckBox> ("chkSave").IsChecked == true);

         Phone.Do ("tap chkSave");
         Phone.Start ();
         Until (() => Find<TextBox> ("txtUser").Text == "" && Find<PasswordBox> ("txtPass").Password == "" && Find<CheckBox> ("chkSave").IsChecked == false);
      }

      [Fact]
      public void LiveCamOpensCamPageOrPasswordPageAndClearsItsSelection ()
      {
         foreach (int index in new[] { 0, 1 }) {
            Phone.Start ();
            LongListSelector list = Find<LongListSelector> ("LiveList");
            Until (() => list.GetItemsWithContainers (true, true).Count () == 2);
            // Keeps the item's text block so its colour can be watched as the selection changes.
            TextBlock text = (TextBlock) VisualTreeHelper.GetChild (VisualTreeHelper.GetChild (list, index), 0);
            Phone.Do ("select LiveList " + index);
            // The foreground changes to the highlight colour while selected; it must later turn
            // back to white with SelectedItem cleared.
            Until (() => ((SolidColorBrush) text.Foreground).Color.Equals (Color.FromArgb (255, 135, 206, 235)));
            Assert.IsType (index == 0 ? typeof (CamPage) : typeof (PasswordPage), Phone.Page);
            // Opening either live cam sets App.Username to that cam's owner.
            Assert.Equal (index == 0 ? "harbour" : "beach", App.Username);
            Until (() => list.SelectedItem == null && ((SolidColorBrush) text.Foreground).Color.Equals (Color.FromArgb (255, 255, 255, 255)));
            Phone.Do ("back");
         }
      }

      [Fact]
      public void MyCamOpensCamPageForThatCam ()
      {
         OpenCam ("Shed");
         Assert.Equal ("Shed", Find<TextBlock> ("CamTitle").Text);
         Phone.Do ("back");
      }

      [Fact]
      public void CamPasswordIsSentWithTheOwnersName ()
      {
         foreach (string password in new[] { "wrong", "sea" }) {
            Phone.Start ();
            Until (() => Find<LongListSelector> ("LiveList").GetItemsWithContainers (true, true).Count () == 2);
            Phone.Do ("select LiveList 1");
            Phone.Do ("type txtCamPass " + password);
            Phone.Do ("tap butView");
            // Waits until more than two requests for cam 10 were served. By then, the correct
            // password shows the cam's image and a wrong one leaves the loading picture.
            Until (() => Served ("cam=10") > 2);
            if (password == "sea") {
               Shows ("images/10.png");
            } else {
               ShowsResource ("camImage", "webcam_loading.png");
            }
            Phone.Do ("back");
         }
      }

      [Fact]
      public void LiveImageKeepsRefreshingUntilGoingBack ()
      {
         OpenCam ("Garden");
         Shows ("images/1.png");
         object first = Find<Image> ("camImage").Source;
         // A new Source object means the image has been fetched again.
         Until (() => Find<Image> ("camImage").Source != first);
         Assert.Equal (Visibility.Collapsed, Find<Button> ("butArchive").Visibility);
         Assert.Equal (Visibility.Visible, Find<Image> ("imgPTZ").Visibility);
         Phone.Do ("back");
         // The first pause lets requests already in flight finish. The count must then stay the
         // same over the next second, proving the refresh stopped.
         Thread.Sleep (500);
         int served = Served ("image.php?cam=1&");
         Thread.Sleep (1000);
         Assert.Equal (served, Served ("image.php?cam=1&"));

         OpenCam ("House");
         // House is the opposite of Garden: it has an archive button and no pan-tilt image.
         Assert.Equal (Visibility.Visible, Find<Button> ("butArchive").Visibility);
         Assert.Equal (Visibility.Collapsed, Find<Image> ("imgPTZ").Visibility);
         Phone.Do ("back");
      }

      [Fact]
      public void LiveImageComesFromTheLanTheBroadcasterOrTheRelay ()
      {
         OpenCam ("Kitchen");
         Shows ("images/5.png");
         // Kitchen is fetched at its LAN address and Shed at its direct address. Barn's direct
         // address is tried exactly once, then its image comes through the relay's image.php.
         Assert.True (Served ("http://kitchen.lan:8090/snapshot.jpg") > 0);
         Phone.Do ("back");

         OpenCam ("Shed");
         Shows ("images/3.png");
         Assert.True (Served ("http://shed.example:8090/snapshot.jpg") > 0);
         Phone.Do ("back");

         OpenCam ("Barn");
         Shows ("images/4.png");
         Assert.Equal (1, Served ("http://barn.example:8090/snapshot.jpg"));
         Assert.True (Served ("image.php?cam=4&") > 0);
         Phone.Do ("back");
      }

      [Fact]
      public void SnapshotIsSavedToThePictureLibrary ()
      {
         OpenCam ("Garden");
         Phone.Do ("tap butSnap");
         Said ("Successfully saved the snapshot.");
         // The saved picture must be byte-identical to the live frame served for Garden.
         Assert.Equal (File.ReadAllBytes (Path.Combine (data, "images/1.png")), File.ReadAllBytes (Path.Combine (AppContext.BaseDirectory, "phone/Pictures/Snapshot.jpg")));
         Phone.Do ("back");
      }

      [Fact]
      public void ArchivePlaysPausesAndReturnsToLive ()
      {
         OpenCam ("House");
         Phone.Do ("tap butArchive");
         Shows ("archive/2/20261212/0800.png");
         // In archive mode the three buttons become play, live and pause.
         ShowsResource ("butSnap", "play.png");
         ShowsResource ("butArchive", "live.png");
         ShowsResource ("butCams", "pause.png");

         // Play moves on to the next archive frame. Pause must then stop further archive requests,
         // checked the same way as the live refresh.
         Phone.Do ("tap butSnap");
         Shows ("archive/2/20261212/0900.png");
         Phone.Do ("tap butCams");
         Thread.Sleep (300);
         int served = Served ("/archive/2/");
         Thread.Sleep (500);
         Assert.Equal (served, Served ("/archive/2/"));

         // Going live again restores the live image and the snap and multicam icons, and reopening
         // the archive starts again from its first frame.
         Phone.Do ("tap butArchive");
         Shows ("images/2-0.png");
         ShowsResource ("butSnap", "snap.png");
         ShowsResource ("butCams", "multicam.png");
         Phone.Do ("tap butArchive");
         Shows ("archive/2/20261212/0800.png");
         Phone.Do ("back");

         // Porch has no archive frames, so it shows the empty picture and disables the play
         // button.
         OpenCam ("Porch");
         Phone.Do ("tap butArchive");
         ShowsResource ("camImage", "archive_empty.png");
         Until (() => !Find<Button> ("butSnap").IsEnabled);
         Phone.Do ("back");
      }

      [Fact]
      public void MulticamSwitchesTheRelayToTheChosenCam ()
      {
         OpenCam ("House");
         Until (() => Find<Button> ("butCams").Visibility == Visibility.Visible);
         Phone.Do ("tap butCams");
         Assert.Equal (Visibility.Visible, Find<ListBox> ("MultiCamList").Visibility);
         Assert.Equal (new[] { "Front", "Back", "Garage" }, Find<ListBox> ("MultiCamList").ItemsSource.Cast<ItemViewModel> ().Select (item => item.LineOne));
         // Choosing the third entry hides the list and switches the image to that cam's frame.
         Phone.Do ("select MultiCamList 2");
         Assert.Equal (Visibility.Collapsed, Find<ListBox> ("MultiCamList").Visibility);
         Shows ("images/2-2.png");
         Phone.Do ("tap butCams");
         Phone.Do ("select MultiCamList 0");
         Shows ("images/2-0.png");
         Phone.Do ("back");
      }

      [Fact]
      public void SwipeSendsPanAndTiltToTheRelay ()
      {
         OpenCam ("Garden");
         string[] sent = { "pan_left", "pan_right", "tilt_up", "tilt_down" };
         string[] swipes = { "150 0", "-150 0", "0 150", "0 -150" };
         // This first diagonal swipe must send nothing; the final count of four proves that only
         // the four straight swipes produced commands.
         Phone.Do ("swipe camImage 90 -90");
         for (int i = 0; i < sent.Length; i++) {
            Phone.Do ("swipe camImage " + swipes [i]);
            // A positive X swipe sends pan_left and a positive Y swipe sends tilt_up, and each
            // command must be served exactly once.
            Until (() => Served ("ptz cam 1: " + sent [i]) == 1);
         }
         Assert.Equal (4, Served ("ptz cam 1: "));
         Phone.Do ("back");
      }

      [Fact]
      public void GroupBrushFollowsTheThemeForGroupsOnly ()
      {
         Phone.Start ();
         GroupToBrushValueConverter converter = new GroupToBrushValueConverter ();
         ItemViewModel[] items = { new ItemViewModel () };
         // A group with items maps to the accent brush, an empty group maps to the chrome brush,
         // and anything that is not a group maps to null.
         Assert.Same (Application.Current.Resources ["PhoneAccentBrush"], converter.Convert (new Group<ItemViewModel> ("cams", items), null, null, null));
         Assert.Same (Application.Current.Resources ["PhoneChromeBrush"], converter.Convert (new Group<ItemViewModel> ("cams", new ItemViewModel[0]), null, null, null));
         Assert.Null (converter.Convert ("cams", null, null, null));
      }
   }
}
