using System;
using System.Linq;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace MyWebcam
{
   public partial class MyCamPage : PhoneApplicationPage
   {
      public MyCamPage ()
      {
         InitializeComponent ();

         // One entry a cam of the account, showing its name
         CamList.ItemsSource = App.MyCams.Values.Select (cam => new ItemViewModel () { LineOne = cam [0], CamData = cam }).ToList ();
      }

      private void OnCamListSelectionChanged (object sender, SelectionChangedEventArgs args)
      {
         ItemViewModel item = CamList.SelectedItem as ItemViewModel;

         if (item != null) {
            App.SelectedCamera = item.CamData;
            NavigationService.Navigate (new Uri ("/CamPage.xaml", UriKind.Relative));

            // Clear the selection so the same cam can be opened again
            CamList.SelectedIndex = -1;
         }
      }
   }
}
