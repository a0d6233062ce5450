using UnityEngine;

namespace ColoredMoodBar13
{
    /// <summary>
    /// One icon to draw on a colonist's entry: its texture, an optional tooltip and an optional colour.
    /// </summary>
    public class IconDrawCall
    {
        public Texture2D Texture;
        public string Tooltip;
        public Color? Color;

        public IconDrawCall(Texture2D texture, string tooltip = null, Color? color = null)
        {
            Texture = texture;
            Tooltip = tooltip;
            Color = color;
        }
    }
}
