/*
 * Gathers the service path formats, whose {n} placeholders are filled by string.Format, a
 * two-colour palette, and helpers that turn a relative resource URI into a bitmap or an image
 * brush.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MyWebcam
{
   public static class Constants
   {
      public const string ONE = "1";

      // Service paths, on the relay unless noted; CamPage appends the time stamp.
      public const string API_CAM_NAMES = "/camnames.php?cam={0}";
      public const string API_CAM_CHANGE = "/camchange.php?user={0}&cam={1}&index={2}";
      public const string API_DIRECT_IMG_URI = "/snapshot.jpg";
      /// <summary>
      /// Has four placeholders with nothing between {0} and {1}, so formatting it with "a", "b",
      /// "c" and "d" gives "/archive/ab/c/d".
      /// </summary>
      public const string API_ARC_PATH = "/archive/{0}{1}/{2}/{3}";

      public enum ColorNames { SkyBlue, White }

      public static Color FromName (ColorNames name)
      {
         if (name == ColorNames.SkyBlue) {
            return Color.FromArgb (255, 135, 206, 235);
         }
         // Any name other than SkyBlue, White included, gives opaque white.
         return Color.FromArgb (255, 255, 255, 255);
      }

      public static ImageBrush GetBrushResource (String uri)
      {
         ImageBrush brush = new ImageBrush ();
         brush.ImageSource = GetBitmapResource (uri);
         return brush;
      }

      public static BitmapImage GetBitmapResource (String uri)
      {
         return new BitmapImage (new Uri (uri, UriKind.Relative));
      }
   }
}
