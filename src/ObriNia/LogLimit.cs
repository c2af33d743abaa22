using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace ObriNia
{
    // A warning that comes from code run every frame: logged the first time, then at most once a
    // minute per key, with the number of repeats held back in between.
    internal static class LogLimit
    {
        private const float Every = 60f;

        private sealed class Seen
        {
            public float At;
            public int Held;
        }

        private static readonly Dictionary<string, Seen> seen = new Dictionary<string, Seen>();

        internal static void Warn(this ManualLogSource log, string key, string message)
        {
            float now = Time.realtimeSinceStartup;
            if (seen.TryGetValue(key, out Seen last) && now - last.At < Every)
            {
                last.Held++;
                return;
            }
            int held = last != null ? last.Held : 0;
            seen[key] = new Seen { At = now };
            log.LogWarning(held > 0 ? message + " (" + held + " more times since the last report)" : message);
        }
    }
}
