/*
 * Builds and caches a white rectangular outline texture with a transparent interior, sized to a
 * rect. Each instance keeps one Texture2D and returns it unchanged while the truncated width,
 * height and thickness match the last call. Otherwise it resizes the texture if needed and
 * repaints every pixel.
 */
using UnityEngine;

namespace ColoredMoodBar13
{
    public class TextureCache
    {
        private Texture2D Texture;

        private int _width;
        private int _height;
        private int _thick;
        private bool _hasTexture;

        /// <summary>
        /// Float sizes are truncated to whole pixels. A 40.9 × 40.9 rect with thickness 2.5 is
        /// built as 40 × 40 with a 2 px border.
        /// </summary>
        public Texture2D CreateBox(ref Rect rect, ref float thickness)
        {
            int width = (int)rect.width;
            int height = (int)rect.height;
            int thick = (int)thickness;
            if (_hasTexture)
            {
                //Check if a new texture needs to be created
                if (_width == width && _height == height && _thick == thick)
                {
                    return Texture;
                }
                if (_width != width || _height != height)
                {
                    Texture.Resize(width, height);
                }
            }
            else
            {
                Texture = new Texture2D(width, height);
            }
            _width = width;
            _height = height;
            _thick = thick;

            Texture2D newTex = Texture;
            // Starts fully transparent, and only the border bands are painted white.
            Color[] texColor = new Color[width * height];
            for (int i = 0; i < texColor.Length; i++)
            {
                texColor[i] = Color.clear;
            }

            //Top border
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < thick; y++)
                {
                    texColor[(y * width) + x] = Color.white;
                }
            }
            //Bottom border
            for (int x = 0; x < width; x++)
            {
                for (int y = height - thick; y < height; y++)
                {
                    texColor[(y * width) + x] = Color.white;
                }
            }
            //Left border
            for (int x = 0; x < thick; x++)
            {
                for (int y = thick; y < height - thick; y++)
                {
                    texColor[(y * width) + x] = Color.white;
                }
            }
            //Right border
            for (int x = width - thick; x < width; x++)
            {
                for (int y = thick; y < height - thick; y++)
                {
                    texColor[(y * width) + x] = Color.white;
                }
            }

            newTex.SetPixels(texColor);
            // Apply uploads the new pixels so the repainted border is shown.
            newTex.Apply();
            Texture = newTex;
            _hasTexture = true;

            return newTex;
        }
    }
}
