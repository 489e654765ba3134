/*
 * Converts a group of item view models to a theme brush for binding: an empty group gets the
 * chrome brush, a non-empty one the accent brush, and any other value gives null.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace MyWebcam.Data
{
   public class GroupToBrushValueConverter : IValueConverter
   {
      public Object Convert (Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
      {
         Group<ItemViewModel> group = value as Group<ItemViewModel>;
         Object returnBrush = null;

         if (group != null) {
            if (group.Count == 0) {
               returnBrush = Application.Current.Resources["PhoneChromeBrush"];
            } else {
               returnBrush = Application.Current.Resources["PhoneAccentBrush"];
            }
         }

         return returnBrush;
      }

      public Object ConvertBack (Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
      {
         // Works in one direction only; a brush cannot be turned back into a group.
         throw new NotSupportedException ();
      }
   }
}
