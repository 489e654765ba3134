using System;
using Microsoft.Phone.Controls;

namespace MyWebcam
{
   public partial class PasswordPage : PhoneApplicationPage
   {
      public PasswordPage ()
      {
         InitializeComponent ();
      }

      private void OnButViewClick (object sender, EventArgs args)
      {
         // The cam's image requests carry the owner's name and this password
         App.Password = txtCamPass.Password;
         NavigationService.Navigate (new Uri ("/CamPage.xaml", UriKind.Relative));
      }
   }
}
