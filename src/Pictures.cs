/*
 * Loads a PNG embedded in the plugin as "sortbyqol.<name>.png" into a sprite. Returns null when
 * the resource is missing or an exception occurs, with a warning logged, and also returns null
 * without a warning when the bytes cannot be decoded.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using B = BepInEx;
using BepInEx.Configuration;

namespace SortByQoL
{
    /// <summary>Pictures ride inside the plugin.</summary>
    internal static class Pictures
    {
        internal static Sprite Load(string name)
        {
            try
            {
                using (Stream stream = typeof(Pictures).Assembly.GetManifestResourceStream("sortbyqol." + name + ".png"))
                {
                    if (stream == null)
                    {
                        SortByQoLPlugin.Log.LogWarning("The picture " + name + " is not built in.");
                        return null;
                    }
                    byte[] bytes = new byte[stream.Length];
                    int read = 0;
                    // Stream.Read may return fewer bytes than asked, so reading repeats until full
                    // or the stream ends.
                    while (read < bytes.Length)
                    {
                        int count = stream.Read(bytes, read, bytes.Length - read);
                        if (count <= 0)
                            break;
                        read += count;
                    }
                    // The 2 by 2 size is replaced by the image's own size when LoadImage succeeds.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    if (!ImageConversion.LoadImage(texture, bytes))
                        return null;
                    // Pivot at the centre, 100 pixels per unit.
                    Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                    sprite.hideFlags = HideFlags.HideAndDontSave;
                    return sprite;
                }
            }
            catch (Exception exception)
            {
                SortByQoLPlugin.Log.LogWarning("The picture " + name + " could not be read: " + exception.Message);
                return null;
            }
        }
    }
}
