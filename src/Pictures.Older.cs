/*
 * Loads a PNG embedded in the assembly under a resource name built from the given name. It decodes
 * the image into a clamped, non-mipmapped texture and wraps that in a centred sprite. When the
 * resource is missing, fails to decode or throws, it logs a warning where shown and returns null.
 */
using System;
using System.IO;
using UnityEngine;

namespace SortByQoL
{
  // Small pictures built into the mod.
  internal static class Pictures
  {
    internal static Sprite Load(string name)
    {
      try
      {
        using (Stream stream = typeof(Pictures).Assembly.GetManifestResourceStream("sortbyqol." + name + ".png"))
        {
          if (stream == null) { SortByQoLPlugin.Log.LogWarning("The picture " + name + " is not built in."); return null; }
          byte[] data = new byte[stream.Length];
          int done = 0;
          // Read is looped because one call may return fewer bytes than asked for; a zero return
          // ends the loop early.
          while (done < data.Length)
          {
            int read = stream.Read(data, done, data.Length - done);
            if (read <= 0) break;
            done += read;
          }
          Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
          texture.filterMode = FilterMode.Bilinear;
          texture.wrapMode = TextureWrapMode.Clamp;
          texture.hideFlags = HideFlags.HideAndDontSave;
          if (!ImageConversion.LoadImage(texture, data)) return null;
          Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
          sprite.hideFlags = HideFlags.HideAndDontSave;
          return sprite;
        }
      }
      catch (Exception e)
      {
        SortByQoLPlugin.Log.LogWarning("The picture " + name + " could not be read: " + e.Message);
        return null;
      }
    }
  }
}
