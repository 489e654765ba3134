// The phone's part, to run the app here: starts MyWebcam.App, opens /MainPage.xaml in its RootFrame and
// runs typed commands, one a line, on the UI thread: type NAME TEXT, tap NAME, select NAME INDEX,
// swipe NAME DX DY, back, wait SECONDS, show, quit. Message boxes print as they are shown.
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MyWebcam;

Phone.Start ();
string line;
while ((line = Console.ReadLine ()) != null && line != "quit") {
   try {
      Phone.Do (line);
   } catch (Exception e) {
      Console.WriteLine ("error: " + e.Message);
   }
}

public static class Phone
{
   public static App App { get; private set; }
   public static FrameworkElement Page { get { return (FrameworkElement) App.RootFrame.Content; } }

   public static void Start ()
   {
      Deployment.Current.Dispatcher.Invoke (() => {
         App = new App ();
         App.RootFrame.Navigate (new Uri ("/MainPage.xaml", UriKind.Relative));
      });
   }

   public static object Find (string name)
   {
      return Page.FindName (name) ?? throw new ArgumentException ("no element " + name + " on this page");
   }

   public static void Do (string command)
   {
      string[] words = command.Split (' ', 3);
      if (words [0] == "wait") {
         Thread.Sleep (TimeSpan.FromSeconds (double.Parse (words [1], CultureInfo.InvariantCulture)));
         return;
      }
      Deployment.Current.Dispatcher.Invoke (() => {
         string text = words.Length > 2 ? words [2] : "";
         switch (words [0]) {
         case "type":
            object box = Find (words [1]);
            if (box is PasswordBox) {
               ((PasswordBox) box).Password = text;
            } else {
               ((TextBox) box).Text = text;
            }
            break;
         case "tap":
            ((Button) Find (words [1])).Tap ();
            break;
         case "select":
            ((ListBox) Find (words [1])).SelectedIndex = int.Parse (text);
            break;
         case "swipe":
            string[] delta = text.Split (' ');
            ((UIElement) Find (words [1])).Swipe (double.Parse (delta [0], CultureInfo.InvariantCulture), double.Parse (delta [1], CultureInfo.InvariantCulture));
            break;
         case "back":
            App.RootFrame.GoBack ();
            break;
         case "show":
            Console.WriteLine ("page " + Page.GetType ().Name);
            Show (Page, false);
            break;
         default:
            throw new ArgumentException ("unknown command " + words [0]);
         }
      });
   }

   // Prints each visible named element and each list item.
   private static void Show (DependencyObject element, bool inList)
   {
      if (((UIElement) element).Visibility != Visibility.Visible) {
         return;
      }
      string name = ((FrameworkElement) element).Name;
      if (!string.IsNullOrEmpty (name) || inList && element is TextBlock) {
         Console.WriteLine ("  " + (name ?? "item") + ": " + Describe (element));
      }
      for (int i = 0; i < VisualTreeHelper.GetChildrenCount (element); i++) {
         Show (VisualTreeHelper.GetChild (element, i), inList || element is ListBox);
      }
   }

   private static string Describe (DependencyObject element)
   {
      if (element is TextBlock) {
         Brush brush = ((TextBlock) element).Foreground;
         return "\"" + ((TextBlock) element).Text + "\"" + (brush is SolidColorBrush ? " " + ((SolidColorBrush) brush).Color : "");
      } else if (element is TextBox) {
         return "\"" + ((TextBox) element).Text + "\"";
      } else if (element is PasswordBox) {
         return ((PasswordBox) element).Password.Length + " characters";
      } else if (element is CheckBox) {
         return ((CheckBox) element).IsChecked == true ? "checked" : "unchecked";
      } else if (element is Button) {
         Button button = (Button) element;
         return (button.IsEnabled ? "enabled" : "disabled") + " " + Describe ((button.Background as ImageBrush)?.ImageSource as BitmapImage);
      } else if (element is Image) {
         return Describe (((Image) element).Source as BitmapImage);
      }
      return "";
   }

   private static string Describe (BitmapImage image)
   {
      return image == null ? "" : image.UriSource != null ? image.UriSource.ToString () : image.Bytes.Length + " bytes";
   }
}
