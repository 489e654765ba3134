using System;
using System.Collections.Generic;

namespace MyWebcam.Data
{
   // A titled group of items, as GroupToBrushValueConverter takes it.
   public class Group<T> : List<T>
   {
      public Group (String title, IEnumerable<T> items) : base (items)
      {
         Title = title;
      }

      public String Title { get; set; }
   }
}
