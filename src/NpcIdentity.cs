using System;
using Il2CppScheduleOne.NPCs;

namespace PSYCHOPATH
{
    /// <summary>
    /// Version-tolerant NPC identification.
    ///
    /// NPCs have an "ID" (stable, language-independent), a "FullName" property and a "FirstName"/"LastName" pair.
    /// Matching and display names try these in a fixed order.
    /// </summary>
    internal static class NpcIdentity
    {
        /// <summary>
        /// True if the NPC corresponds to the contract target-name. Checks:
        ///  1. ID equals the normalized form of the target ("first_last");
        ///  2. for a single-word target, ID starts with the normalized target plus "_";
        ///  3. FullName (or FirstName + LastName) equals the target;
        ///  4. for a single-word target, FirstName equals the target.
        /// All comparisons ignore case. Null or empty input never matches.
        /// </summary>
        public static bool Matches(NPC npc, string target)
        {
            if (string.IsNullOrEmpty(target) || npc == null) return false;
            string t = target.Trim();

            string id = null;
            try { id = npc.ID; } catch { }
            if (!string.IsNullOrEmpty(id))
            {
                id = id.Trim();
                // Only spaces are replaced. "John Doe" becomes "john_doe", and a double space
                // becomes a double underscore that will not match.
                string norm = t.ToLowerInvariant().Replace(' ', '_');
                if (string.Equals(id, norm, StringComparison.OrdinalIgnoreCase)) return true;
                // A single-word target "john" matches the ID "john_doe" but not "johnny_doe".
                if (!t.Contains(" ") && id.StartsWith(norm + "_", StringComparison.OrdinalIgnoreCase)) return true;
            }

            string full = null;
            try { full = npc.FullName; } catch { }
            if (string.IsNullOrEmpty(full))
            {
                // If both name parts are null, this yields an empty string, which never matches.
                try { full = (npc.FirstName + " " + npc.LastName).Trim(); } catch { }
            }
            if (!string.IsNullOrEmpty(full) && string.Equals(full.Trim(), t, StringComparison.OrdinalIgnoreCase))
                return true;

            // Multi-word targets never match on the first name alone.
            if (!t.Contains(" "))
            {
                string first = null;
                try { first = npc.FirstName; } catch { }
                if (!string.IsNullOrEmpty(first) && string.Equals(first.Trim(), t, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>Display name: built from an ID with underscores ("first_last" → "First Last"), else FullName,
        /// else FirstName+LastName. Null only when nothing is available.</summary>
        public static string FullName(NPC npc)
        {
            if (npc == null) return null;
            try
            {
                // An ID with underscores is turned into capitalized words.
                string id = null;
                try { id = npc.ID; } catch { }
                // IndexOf > 0 ignores an ID that starts with an underscore. "john_doe" becomes
                // "John Doe", and "a__b" becomes "A B" because empty parts are skipped. Only the
                // first letter of each part is changed.
                if (!string.IsNullOrEmpty(id) && id.IndexOf('_') > 0)
                {
                    var parts = id.Split('_');
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (parts[i].Length == 0) continue;
                        if (sb.Length > 0) sb.Append(' ');
                        sb.Append(char.ToUpperInvariant(parts[i][0]));
                        if (parts[i].Length > 1) sb.Append(parts[i].Substring(1));
                    }
                    if (sb.Length > 0) return sb.ToString();
                }

                string full = null;
                try { full = npc.FullName; } catch { }
                if (!string.IsNullOrEmpty(full)) return full.Trim();

                // When both name parts are empty, this returns an empty string rather than null.
                try { return (npc.FirstName + " " + npc.LastName).Trim(); } catch { }
            }
            catch { }
            return null;
        }
    }
}
