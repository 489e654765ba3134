/*
 * Holds cam names from construction and, when LoadData runs, adds one item per name to Items, with
 * only LineOne set.
 */
using System;
using System.Collections.ObjectModel;

namespace MyWebcam
{
   public class MultiCamViewModel
   {
      private String[] camNames;

      public MultiCamViewModel (String[] camNames)
      {
         this.camNames = camNames;
         Items = new ObservableCollection<ItemViewModel> ();
      }

      // One item a cam of the multicam.
      public ObservableCollection<ItemViewModel> Items { get; private set; }

      public void LoadData ()
      {
         // Each call adds the names again, so calling it twice gives duplicates.
         foreach (String name in camNames) {
            Items.Add (new ItemViewModel () { LineOne = name });
         }
      }
   }
}
