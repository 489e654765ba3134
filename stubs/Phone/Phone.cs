// Plain stand-in for the Windows Phone 7 host (Silverlight for Windows Phone, the toolkit's
// LongListSelector, XNA's MediaLibrary and IsolatedStorageSettings), with only what src/ calls and its
// XAML uses. Nothing is rendered: it keeps the element tree that the embedded XAML describes, its
// bindings and lists, the pages' navigation, one UI thread and the phone's storage under phone/.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;

namespace System.Windows {
   public enum Visibility { Visible, Collapsed }

   public struct Point {
      public Point (double x, double y) { X = x; Y = y; }
      public double X { get; set; }
      public double Y { get; set; }
   }

   public class RoutedEventArgs : EventArgs { }

   public delegate void RoutedEventHandler (object sender, RoutedEventArgs e);

   public static class MessageBox {
      /// <summary>
      /// Only writes the text to the console and returns at once, whereas the phone's
      /// MessageBox.Show blocks until the box is dismissed and returns a MessageBoxResult.
      /// </summary>
      public static void Show (string messageBoxText) {
         Console.WriteLine (messageBoxText);
      }
   }

   public class ResourceDictionary : Dictionary<object, object> { }

   public class DependencyObject { }

   public class UIElement : DependencyObject {
      public Visibility Visibility { get; set; }
      public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;
      internal virtual IList<UIElement> VisualChildren { get { return new UIElement[0]; } }

      public void Swipe (double dx, double dy) {
         ManipulationDelta delta = new ManipulationDelta () { Translation = new Point (dx, dy) };
         ManipulationCompleted?.Invoke (this, new ManipulationCompletedEventArgs () { TotalManipulation = delta });
      }

      protected virtual void OnManipulationCompleted (ManipulationCompletedEventArgs e) { }
   }

   public class FrameworkElement : UIElement {
      private object dataContext;
      private object inherited;
      internal List<KeyValuePair<PropertyInfo, string>> Bindings = new List<KeyValuePair<PropertyInfo, string>> ();
      public string Name { get; set; }
      public event RoutedEventHandler Loaded;
      public event RoutedEventHandler Unloaded;

      public object DataContext {
         get { return dataContext ?? inherited; }
         set {
            dataContext = value;
            Update (inherited);
         }
      }

      // Applies the {Binding} values from the data context, inherited down the tree.
      internal void Update (object context) {
         // Bindings are set only when Update runs, on a DataContext assignment or page load, so
         // later changes on the source are not seen, unlike Silverlight bindings, which follow
         // INotifyPropertyChanged. A path naming no property throws here, where a Silverlight
         // binding fails without an exception.
         inherited = context;
         foreach (KeyValuePair<PropertyInfo, string> binding in Bindings) {
            object source = DataContext;
            binding.Key.SetValue (this, source?.GetType ().GetProperty (binding.Value).GetValue (source));
         }
         foreach (UIElement child in VisualChildren.ToList ()) {
            (child as FrameworkElement)?.Update (DataContext);
         }
      }

      internal void Raise (bool loaded) {
         (loaded ? Loaded : Unloaded)?.Invoke (this, new RoutedEventArgs ());
      }

      public object FindName (string name) {
         if (Name == name) {
            return this;
         }
         return VisualChildren.Select (child => (child as FrameworkElement)?.FindName (name)).FirstOrDefault (found => found != null);
      }
   }

   public class DataTemplate {
      internal XElement Xaml;
      internal FrameworkElement Page;

      public DependencyObject LoadContent () {
         return (DependencyObject) Application.Create (Xaml, Page);
      }
   }

   public class Deployment {
      public static Deployment Current { get; } = new Deployment ();
      public Dispatcher Dispatcher { get; } = new Dispatcher ();
   }

   public class Application {
      public Application () {
         Current = this;
         Resources = new ResourceDictionary ();
         // These theme brushes have fixed colours here, while on the phone they follow the user's
         // chosen accent and light or dark theme.
         Resources ["PhoneAccentBrush"] = new SolidColorBrush (Color.FromArgb (255, 27, 161, 226));
         Resources ["PhoneChromeBrush"] = new SolidColorBrush (Color.FromArgb (255, 31, 31, 31));
         Resources ["PhoneBackgroundBrush"] = new SolidColorBrush (Color.FromArgb (255, 0, 0, 0));
      }

      public static Application Current { get; private set; }
      public ResourceDictionary Resources { get; private set; }
      public UIElement RootVisual { get; set; }

      // "/Assembly;component/Path" or "/Path" names a resource embedded in the app's assembly.
      public static StreamResourceInfo GetResourceStream (Uri uriResource) {
         string name = uriResource.OriginalString;
         int component = name.IndexOf (";component/");
         name = name.Substring (component < 0 ? 1 : component + 11);
         Stream stream = Current.GetType ().Assembly.GetManifestResourceStream (name);
         return stream == null ? null : new StreamResourceInfo () { Stream = stream };
      }

      public static void LoadComponent (object component, Uri resourceLocator) {
         FrameworkElement page = (FrameworkElement) component;
         Create (XElement.Load (GetResourceStream (resourceLocator).Stream), page, page);
         page.Update (null);
      }

      // Builds an element and its children from XAML; what the stand-in doesn't model is skipped.
      internal static object Create (XElement xaml, FrameworkElement page, object target = null) {
         // A tag with no matching public type in this assembly gives null and is left out, and an
         // attribute value that won't convert is skipped, whereas the Silverlight XAML parser
         // throws a XamlParseException in both cases.
         Type type = target?.GetType () ?? typeof (Application).Assembly.GetTypes ().FirstOrDefault (t => t.IsPublic && t.Name == xaml.Name.LocalName);
         if (type == null) {
            return null;
         }
         target = target ?? Activator.CreateInstance (type);
         if (target is DataTemplate) {
            ((DataTemplate) target).Xaml = xaml.Elements ().First ();
            ((DataTemplate) target).Page = page;
            return target;
         }
         foreach (XAttribute attribute in xaml.Attributes ()) {
            string name = attribute.Name.LocalName, value = attribute.Value;
            EventInfo ev = type.GetEvent (name);
            PropertyInfo property = type.GetProperty (name);
            if (ev != null) {
               MethodInfo handler = page.GetType ().GetMethod (value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
               ev.AddEventHandler (target, Delegate.CreateDelegate (ev.EventHandlerType, page, handler));
            } else if (property != null && value.StartsWith ("{Binding ")) {
               ((FrameworkElement) target).Bindings.Add (new KeyValuePair<PropertyInfo, string> (property, value.Substring (9).TrimEnd ('}').Trim ()));
            } else if (property != null && property.CanWrite) {
               object converted = Convert (value, property.PropertyType);
               if (property.PropertyType.IsInstanceOfType (converted)) {
                  property.SetValue (target, converted);
               }
            }
         }
         foreach (XElement child in xaml.Elements ()) {
            string[] parts = child.Name.LocalName.Split ('.');
            if (parts.Length == 2) {
               type.GetProperty (parts [1])?.SetValue (target, Create (child.Elements ().First (), page));
            } else if (target is Panel) {
               ((Panel) target).Children.Add ((UIElement) Create (child, page));
            } else {
               ((ContentControl) target).Content = Create (child, page);
            }
         }
         return target;
      }

      private static object Convert (string value, Type type) {
         object resource = null;
         if (value.StartsWith ("{StaticResource ")) {
            Current.Resources.TryGetValue (value.Substring (16).TrimEnd ('}'), out resource);
            return resource;
         }
         if (type == typeof (ImageSource)) {
            return new BitmapImage (new Uri (value, UriKind.Relative));
         }
         try {
            return type.IsEnum ? Enum.Parse (type, value) : System.Convert.ChangeType (value, Nullable.GetUnderlyingType (type) ?? type, CultureInfo.InvariantCulture);
         } catch (Exception) {
            return null;
         }
      }
   }
}

namespace System.Windows.Controls {
   public class Control : FrameworkElement {
      public bool IsEnabled { get; set; } = true;
      public Brush Background { get; set; }
   }

   public class Panel : FrameworkElement {
      public List<UIElement> Children { get; } = new List<UIElement> ();
      internal override IList<UIElement> VisualChildren { get { return Children; } }
   }

   public class StackPanel : Panel { }

   public class Grid : Panel { }

   public class ContentControl : Control {
      public object Content { get; set; }
      internal override IList<UIElement> VisualChildren { get { return Content is UIElement ? new[] { (UIElement) Content } : new UIElement[0]; } }
   }

   public class UserControl : ContentControl { }

   public class ContentPresenter : FrameworkElement {
      public object Content { get; set; }
      internal UIElement Child;
      internal override IList<UIElement> VisualChildren { get { return new[] { Child }; } }
   }

   public class TextBlock : FrameworkElement {
      public string Text { get; set; }
      public Brush Foreground { get; set; }
   }

   public class TextBox : Control {
      public string Text { get; set; } = "";
   }

   public class PasswordBox : Control {
      public string Password { get; set; } = "";
   }

   public class ProgressBar : Control { }

   public class Image : FrameworkElement {
      public ImageSource Source { get; set; }
   }

   public class Button : ContentControl {
      public event RoutedEventHandler Click;

      public virtual void Tap () {
         if (IsEnabled) {
            Click?.Invoke (this, new RoutedEventArgs ());
         }
      }
   }

   public class CheckBox : Button {
      private bool? isChecked = false;
      public event RoutedEventHandler Checked;
      public event RoutedEventHandler Unchecked;

      public bool? IsChecked {
         get { return isChecked; }
         set {
            if (isChecked != value) {
               isChecked = value;
               (value == true ? Checked : Unchecked)?.Invoke (this, new RoutedEventArgs ());
            }
         }
      }

      public override void Tap () {
         if (IsEnabled) {
            IsChecked = IsChecked != true;
         }
         base.Tap ();
      }
   }

   public class SelectionChangedEventArgs : RoutedEventArgs { }

   public delegate void SelectionChangedEventHandler (object sender, SelectionChangedEventArgs e);

   // One ContentPresenter an item of ItemsSource, holding the ItemTemplate's content.
   public class ListBox : Control {
      private IEnumerable itemsSource;
      private object selectedItem;
      private List<UIElement> containers = new List<UIElement> ();
      public DataTemplate ItemTemplate { get; set; }
      public event SelectionChangedEventHandler SelectionChanged;
      internal override IList<UIElement> VisualChildren { get { return containers; } }
      private List<object> Items { get { return containers.Select (c => ((ContentPresenter) c).Content).ToList (); } }

      public IEnumerable ItemsSource {
         get { return itemsSource; }
         set {
            if (itemsSource is INotifyCollectionChanged) {
               ((INotifyCollectionChanged) itemsSource).CollectionChanged -= Generate;
            }
            itemsSource = value;
            if (value is INotifyCollectionChanged) {
               ((INotifyCollectionChanged) value).CollectionChanged += Generate;
            }
            Generate (null, null);
         }
      }

      public object SelectedItem {
         get { return selectedItem; }
         set {
            if (selectedItem != value) {
               selectedItem = value;
               SelectionChanged?.Invoke (this, new SelectionChangedEventArgs ());
            }
         }
      }

      public int SelectedIndex {
         get { return Items.IndexOf (selectedItem); }
         set { SelectedItem = value < 0 ? null : Items [value]; }
      }

      private void Generate (object sender, NotifyCollectionChangedEventArgs e) {
         containers = new List<UIElement> ();
         foreach (object item in itemsSource ?? new object[0]) {
            ContentPresenter container = new ContentPresenter () { Content = item, Child = (UIElement) ItemTemplate.LoadContent () };
            container.DataContext = item;
            containers.Add (container);
         }
      }
   }
}

namespace System.Windows.Data {
   public interface IValueConverter {
      object Convert (object value, Type targetType, object parameter, CultureInfo culture);
      object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture);
   }
}

namespace System.Windows.Input {
   public class ManipulationDelta {
      public Point Translation { get; set; }
   }

   public class ManipulationCompletedEventArgs : RoutedEventArgs {
      public ManipulationDelta TotalManipulation { get; set; }
      public bool Handled { get; set; }
   }
}

namespace System.Windows.Media {
   public struct Color {
      public byte A, R, G, B;

      public static Color FromArgb (byte a, byte r, byte g, byte b) {
         return new Color () { A = a, R = r, G = g, B = b };
      }

      public override string ToString () {
         return string.Format ("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
      }
   }

   public class Brush : DependencyObject { }

   public class SolidColorBrush : Brush {
      public SolidColorBrush (Color color) { Color = color; }
      public Color Color { get; set; }
   }

   public class ImageSource : DependencyObject { }

   public class ImageBrush : Brush {
      public ImageSource ImageSource { get; set; }
   }

   public static class VisualTreeHelper {
      public static int GetChildrenCount (DependencyObject reference) {
         return ((UIElement) reference).VisualChildren.Count;
      }

      public static DependencyObject GetChild (DependencyObject reference, int childIndex) {
         return ((UIElement) reference).VisualChildren [childIndex];
      }
   }
}

namespace System.Windows.Media.Imaging {
   // Keeps the image's bytes; a relative URI is read from the app's resources.
   public class BitmapImage : ImageSource {
      public BitmapImage () { }

      public BitmapImage (Uri uriSource) {
         UriSource = uriSource;
         // Reads the whole resource at once and only from the app's assembly, so a missing
         // resource or an absolute URI throws here. On the phone the image loads later, can come
         // from the web, and a failure raises ImageFailed.
         SetSource (Application.GetResourceStream (uriSource).Stream);
      }

      public Uri UriSource { get; private set; }
      public byte[] Bytes { get; private set; }

      public void SetSource (Stream streamSource) {
         MemoryStream bytes = new MemoryStream ();
         streamSource.CopyTo (bytes);
         Bytes = bytes.ToArray ();
      }
   }
}

namespace System.Windows.Navigation {
   public class NavigationService {
      internal PhoneApplicationFrame Frame;

      public bool Navigate (Uri source) {
         return Frame.Navigate (source);
      }

      public void GoBack () {
         Frame.GoBack ();
      }
   }
}

namespace System.Windows.Resources {
   public class StreamResourceInfo {
      public Stream Stream { get; set; }
   }
}

namespace System.Windows.Threading {
   // The UI thread: a queue run on its own thread, which is also its SynchronizationContext.
   public class Dispatcher : SynchronizationContext {
      private BlockingCollection<Action> queue = new BlockingCollection<Action> ();

      public Dispatcher () {
         new Thread (Run) { IsBackground = true }.Start ();
      }

      private void Run () {
         SetSynchronizationContext (this);
         foreach (Action action in queue.GetConsumingEnumerable ()) {
            // An exception from a queued action is printed and the loop goes on. On the phone, an
            // unhandled exception on the UI thread goes to Application.UnhandledException and, if
            // left unhandled there, ends the app.
            try {
               action ();
            } catch (Exception e) {
               Console.Error.WriteLine (e);
            }
         }
      }

      public void BeginInvoke (Action a) {
         queue.Add (a);
      }

      public override void Post (SendOrPostCallback d, object state) {
         queue.Add (() => d (state));
      }

      // Runs the action on the UI thread and waits for it.
      public void Invoke (Action a) {
         Exception error = null;
         ManualResetEventSlim done = new ManualResetEventSlim ();
         queue.Add (() => {
            try {
               a ();
            } catch (Exception e) {
               error = e;
            }
            done.Set ();
         });
         done.Wait ();
         if (error != null) {
            throw error;
         }
      }
   }

   public class DispatcherTimer {
      private Timer timer;
      public TimeSpan Interval { get; set; }
      public event EventHandler Tick;

      public void Start () {
         timer = new Timer (state => Deployment.Current.Dispatcher.BeginInvoke (() => {
            if (timer != null) {
               Tick?.Invoke (this, EventArgs.Empty);
            }
         }), null, Interval, Interval);
      }

      public void Stop () {
         timer?.Dispose ();
         timer = null;
      }
   }
}

namespace System.IO.IsolatedStorage {
   public class IsolatedStorageSettings {
      private static readonly string path = Path.Combine (AppContext.BaseDirectory, "phone", "settings.json");
      private Dictionary<string, JsonElement> values = File.Exists (path) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>> (File.ReadAllText (path)) : new Dictionary<string, JsonElement> ();
      public static IsolatedStorageSettings ApplicationSettings { get; } = new IsolatedStorageSettings ();

      /// <summary>
      /// Write-only here, while the phone's class can also read through its indexer. Values are
      /// stored as JSON, so TryGetValue returns a freshly deserialized object rather than the one
      /// that was stored.
      /// </summary>
      public object this [string key] {
         set { values [key] = JsonSerializer.SerializeToElement (value); }
      }

      public bool TryGetValue<T> (string key, out T value) {
         JsonElement element;
         bool found = values.TryGetValue (key, out element);
         value = found ? element.Deserialize<T> () : default (T);
         return found;
      }

      public void Save () {
         Directory.CreateDirectory (Path.GetDirectoryName (path));
         File.WriteAllText (path, JsonSerializer.Serialize (values));
      }
   }
}

namespace Microsoft.Phone.Controls {
   public class PhoneApplicationPage : UserControl {
      public NavigationService NavigationService { get; internal set; }
   }

   public class PhoneApplicationFrame : ContentControl {
      private Stack<PhoneApplicationPage> backStack = new Stack<PhoneApplicationPage> ();

      // Creates page X of the app's assembly for "/X.xaml".
      public bool Navigate (Uri source) {
         // Navigation here is synchronous and compares the whole URI with page class names, so a
         // query string or folder throws InvalidOperationException. On the phone, Navigate returns
         // before the new page is created, and query strings reach the page.
         Type type = Application.Current.GetType ().Assembly.GetTypes ().First (t => "/" + t.Name + ".xaml" == source.OriginalString);
         PhoneApplicationPage page = (PhoneApplicationPage) Activator.CreateInstance (type);
         if (Content != null) {
            ((PhoneApplicationPage) Content).Raise (false);
            backStack.Push ((PhoneApplicationPage) Content);
         }
         Open (page);
         return true;
      }

      public void GoBack () {
         ((PhoneApplicationPage) Content).Raise (false);
         Open (backStack.Pop ());
      }

      private void Open (PhoneApplicationPage page) {
         Content = page;
         page.NavigationService = new NavigationService () { Frame = this };
         page.Raise (true);
      }
   }

   public class LongListSelector : ListBox {
      public bool IsFlatList { get; set; }

      public IEnumerable<object> GetItemsWithContainers (bool onlyItemsInView, bool getContainers) {
         return VisualChildren;
      }
   }
}

namespace Microsoft.Xna.Framework.Media {
   public class MediaLibrary : IDisposable {
      // Writes the picture as a file into phone/Pictures.
      public void SavePicture (string name, Stream source) {
         string folder = Path.Combine (AppContext.BaseDirectory, "phone", "Pictures");
         Directory.CreateDirectory (folder);
         using (FileStream file = File.Create (Path.Combine (folder, name))) {
            source.CopyTo (file);
         }
      }

      public void Dispose () {
      }
   }
}
