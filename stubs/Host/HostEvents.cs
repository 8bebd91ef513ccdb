// Stand-in plumbing, not part of any real library: the channel through which the stand-ins
// report what a player would see or hear. The example (the host) prints each one as an event line.
using System;

namespace StubHost
{
    public static class HostEvents
    {
        /// <summary>Set by the host: (kind, text), e.g. ("BANNER", "KILL ACCEPTABLE").</summary>
        public static Action<string, string> Sink;

        public static void Emit(string kind, string text)
        {
            var s = Sink;
            if (s != null) s(kind, text);
        }
    }
}
