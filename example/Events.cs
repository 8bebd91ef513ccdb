// The host's event lines: `[<game seconds>] KIND text` for what a player would see or hear.
using System;
using System.Globalization;
using UnityEngine;

namespace Example
{
    public static class Events
    {
        public static void Attach()
        {
            StubHost.HostEvents.Sink = Print;
            // Say plays on the voice channel (Play), PlaySfx as a one-shot beside it.
            AudioSource.OnPlay += (src, clip) =>
            {
                if (clip == null) return;
                Print(src.clip == clip ? "VOICE" : "SFX", clip.name);
            };
        }

        public static void Print(string kind, string text)
        {
            Console.WriteLine("[" + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + "] " + kind + " " + (text ?? "").Replace("\n", " / "));
        }
    }
}
