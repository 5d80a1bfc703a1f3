/*
 * Resolves a typed player name to one connected player. It tries an exact case-insensitive match,
 * then a prefix, then a substring, and reports either the single match or a message saying that
 * none or several matched.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;

namespace Hogtied.Shared
{
    public static class NameMatcher
    {
        /// <summary>Full name, else a unique prefix, else a unique substring.</summary>
        public static bool TryMatch(string query, out ulong clientId, out PlayerControllerB player, out string error)
        {
            return TryMatch(query, Players.Connected(), out clientId, out player, out error);
        }

        public static bool TryMatch(
            string query,
            IEnumerable<KeyValuePair<ulong, PlayerControllerB>> candidates,
            out ulong clientId,
            out PlayerControllerB player,
            out string error)
        {
            clientId = 0UL;
            player = null;

            // Whitespace, then surrounding quotes, then whitespace again are stripped, so ` "Bob"
            // ` becomes Bob.
            var q = (query ?? "").Trim().Trim('"', '\'').Trim();
            if (q.Length == 0)
            {
                error = "No player name given.";
                return false;
            }

            // Entries with no player or an empty username are dropped, so they can never match or
            // appear in the ambiguity message.
            var all = candidates
                .Where(c => c.Value != null && !string.IsNullOrEmpty(c.Value.playerUsername))
                .ToList();

            var exact = all.Where(c => string.Equals(c.Value.playerUsername, q, System.StringComparison.OrdinalIgnoreCase)).ToList();
            var matches = exact.Count > 0
                ? exact
                : all.Where(c => c.Value.playerUsername.StartsWith(q, System.StringComparison.OrdinalIgnoreCase)).ToList();
            // The substring pass runs only when the prefix pass found nobody. With Alice and Alan,
            // "al" stops at two prefix matches and fails as ambiguous, while "ice" finds Alice
            // here.
            if (matches.Count == 0)
            {
                matches = all.Where(c => c.Value.playerUsername.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }

            if (matches.Count == 1)
            {
                clientId = matches[0].Key;
                player = matches[0].Value;
                error = null;
                return true;
            }

            error = matches.Count == 0
                ? $"No player matches '{q}'."
                : $"'{q}' matches several players: {string.Join(", ", matches.Select(m => m.Value.playerUsername))}.";
            return false;
        }
    }
}
