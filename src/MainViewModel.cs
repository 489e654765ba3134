/*
 * Fetches the public live-cam list over HTTP and fills Items with one entry per cam. LoadData
 * starts the download, and the completion handler splits the reply and adds the entries.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;

namespace MyWebcam
{
   public class MainViewModel
   {
      public MainViewModel ()
      {
         Items = new ObservableCollection<ItemViewModel> ();
      }

      // The public live cams.
      public ObservableCollection<ItemViewModel> Items { get; private set; }

      public bool IsDataLoaded { get; private set; }

      public void LoadData ()
      {
         WebClient webClient = new WebClient ();
         webClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler (OnLiveWebClientDownloadStringCompleted);
         webClient.DownloadStringAsync (new Uri ("http://www.webcam-service.example/live_mob2.php"));
         IsDataLoaded = true;
      }

      private void OnLiveWebClientDownloadStringCompleted (object sender, DownloadStringCompletedEventArgs args)
      {
         // A cancelled or failed download leaves Items as it was, and nothing is reported.
         if (!args.Cancelled && args.Error == null) {
            char[] bar = { '|' };
            char[] sc = { ';' };

            // Cams are split on '|' and fields on ';', with empty pieces dropped. For example,
            // "A;x|B;y" gives items "A" and "B", and an empty field moves every later field down
            // one index.
            foreach (String cam in args.Result.Split (bar, StringSplitOptions.RemoveEmptyEntries)) {
               String[] fields = cam.Split (sc, StringSplitOptions.RemoveEmptyEntries);
               Items.Add (new ItemViewModel () { LineOne = fields [0], CamData = fields });
            }
         }
      }
   }
}
