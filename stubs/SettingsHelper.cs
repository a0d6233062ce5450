// Stand-in for the outside SettingsHelper library: a colour picker button that opens a picker window, and a
// labelled radio list, both as Listing_Standard rows.
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace SettingsHelper
{
    public static class ListingStandardHelper
    {
        public static void AddColorPickerButton(Listing_Standard listing, string label, Color color, Action<Color> callback)
        {
            var r = listing.GetRect(24f);
            DrawLog.Add("ColorButton", r, null, label, color.ToString());
            if (Event.ClickedIn(r)) Find.WindowStack.Add(new Dialog_ColorPicker(color, callback));
        }

        public static void AddLabeledRadioList<T>(Listing_Standard listing, string header, Dictionary<string, T> items, ref T val)
        {
            listing.Label(header);
            foreach (var item in items)
            {
                var r = listing.GetRect(24f);
                if (Event.ClickedIn(r)) val = item.Value;
                DrawLog.Add("Radio", r, null, item.Key, EqualityComparer<T>.Default.Equals(val, item.Value).ToString());
            }
        }
    }

    /// <summary>The user sets Color and accepts; the button's callback then gets it.</summary>
    public class Dialog_ColorPicker : Window
    {
        public Color Color;
        private readonly Action<Color> callback;

        public Dialog_ColorPicker(Color color, Action<Color> callback) { Color = color; this.callback = callback; }

        public override void DoWindowContents(Rect inRect) { }

        public void Accept()
        {
            callback(Color);
            Close();
        }
    }
}
