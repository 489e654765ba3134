/*
 * Keeps app-wide state that the pages share through static properties, some held only in memory
 * and some read from and written to the phone's application settings on every access; the live-cam
 * view model is built on first read. The constructor sets a new frame as the root visual, which
 * page navigation then uses.
 */
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Windows;
using Microsoft.Phone.Controls;

namespace MyWebcam
{
   public partial class App : Application
   {
      private static MainViewModel viewModel;

      // The view model that MainPage's live list binds to.
      public static MainViewModel ViewModel
      {
         get {
            if (viewModel == null) {
               viewModel = new MainViewModel ();
            }
            return viewModel;
         }
      }

      public static string Username { get; set; }
      public static string Password { get; set; }
      public static string[] SelectedCamera { get; set; }
      public static Dictionary<int, string[]> MyCams { get; set; }

      // "Save details" and the saved login are kept in the phone's settings.
      public static bool? SaveDetails
      {
         get { return Setting<bool?> ("SaveDetails"); }
         set { Store ("SaveDetails", value); }
      }

      public static string SavedUsername
      {
         get { return Setting<string> ("SavedUsername"); }
         set { Store ("SavedUsername", value); }
      }

      public static string SavedPassword
      {
         get { return Setting<string> ("SavedPassword"); }
         set { Store ("SavedPassword", value); }
      }

      public PhoneApplicationFrame RootFrame { get; private set; }

      public App ()
      {
         RootFrame = new PhoneApplicationFrame ();
         RootVisual = RootFrame;
      }

      /// <summary>
      /// A key that was never stored gives default(T), which is null for both string and bool?,
      /// because the found flag returned by TryGetValue is not used.
      /// </summary>
      private static T Setting<T> (string key)
      {
         T value;
         IsolatedStorageSettings.ApplicationSettings.TryGetValue (key, out value);
         return value;
      }

      private static void Store (string key, object value)
      {
         IsolatedStorageSettings.ApplicationSettings [key] = value;
         // Saving after each write keeps the value in storage even if the app later ends without
         // another save.
         IsolatedStorageSettings.ApplicationSettings.Save ();
      }
   }
}
