using System;

namespace MyWebcam
{
   public class ItemViewModel
   {
      // The text that the lists show.
      public String LineOne { get; set; }

      // The cam's fields.
      public String[] CamData { get; set; }
   }
}
