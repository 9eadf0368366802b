// Stand-in for Unity's UnityEngine.Resources, TextAsset and Font: assets are files under the folder "Resources" beside the program.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    // No font renderer: a font is only a name.
    public class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_Loaded = new Dictionary<(string, Type), Object>();

        // Resources/<path>.<ext> under the program's folder; an asset loads once and is then shared, as in Unity.
        public static T Load<T>(string path) where T : Object
        {
            if (s_Loaded.TryGetValue((path, typeof(T)), out Object cached) && cached != null) return (T)cached;
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            Object asset = null;
            if (typeof(T).IsAssignableFrom(typeof(TextAsset)))
            {
                // Only .json and .txt files become text assets here, with .json tried first; Unity
                // also imports other text files such as .xml, .csv and .bytes.
                foreach (string ext in new[] { ".json", ".txt" })
                {
                    if (File.Exists(file + ext))
                    {
                        asset = new TextAsset(File.ReadAllText(file + ext));
                        break;
                    }
                }
            }
            // Textures come only from .png files here, unlike Unity, which also imports image
            // formats such as .jpg.
            if (asset == null && typeof(T).IsAssignableFrom(typeof(Texture2D)) && File.Exists(file + ".png"))
            {
                if (UnityStandIn.Png.TryDecode(File.ReadAllBytes(file + ".png"), out int width, out int height, out Color32[] pixels))
                {
                    var texture = new Texture2D(width, height);
                    texture.pixels = pixels;
                    asset = texture;
                }
                else
                {
                    Debug.LogError("Resources: " + path + ".png is not a PNG the stand-in reads.");
                }
            }
            if (asset == null && typeof(T).IsAssignableFrom(typeof(Font)) && (File.Exists(file + ".ttf") || File.Exists(file + ".otf")))
            {
                asset = new Font(Path.GetFileName(path));
            }
            if (asset == null) return null;
            asset.name = Path.GetFileName(path);
            s_Loaded[(path, typeof(T))] = asset;
            return (T)asset;
        }

        // Built-in resources are always there: the built-in font.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            return typeof(T) == typeof(Font) ? (T)(Object)new Font(Path.GetFileNameWithoutExtension(path)) : null;
        }
    }
}
