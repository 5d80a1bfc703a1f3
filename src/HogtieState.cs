using System;
using System.Collections.Generic;
using System.Linq;
using Hogtied.Shared;

namespace Hogtied
{
    /// <summary>
    /// Every game copy holds the roster the host last sent, as client ids. The host also keeps an
    /// account-keyed record and derives each broadcast from it.
    /// </summary>
    public static class HogtieState
    {
        private static readonly HashSet<ulong> _clientIds = new HashSet<ulong>();

        public static IReadOnlyCollection<ulong> HogtiedClientIds => _clientIds;

        public static bool IsHogtied(ulong clientId) => _clientIds.Contains(clientId);
        public static bool IsLocalHogtied => _clientIds.Contains(Players.LocalClientId);

        public static event Action Changed;
        public static event Action LocalBecameHogtied;

        /// <summary>Replaces the roster with the one the host sent.</summary>
        internal static void ApplyFromHost(IEnumerable<ulong> clientIds)
        {
            var incoming = new HashSet<ulong>(clientIds);
            // An identical roster changes nothing, so repeated broadcasts of the same list raise
            // no events.
            if (incoming.SetEquals(_clientIds))
            {
                return;
            }

            // Read before the roster is replaced, so LocalBecameHogtied fires only when the local
            // player goes from not tied to tied. It does not fire while they stay tied across
            // later updates.
            var wasLocal = IsLocalHogtied;

            _clientIds.Clear();
            _clientIds.UnionWith(incoming);
            Raise(Changed, nameof(Changed));

            if (!wasLocal && IsLocalHogtied)
            {
                Raise(LocalBecameHogtied, nameof(LocalBecameHogtied));
            }
        }

        // A handler throwing must not take down the host or the apply loop.
        private static void Raise(Action handler, string name)
        {
            if (handler == null)
            {
                return;
            }

            // Each listener is called on its own, so one that throws does not stop the ones after
            // it from running.
            foreach (var listener in handler.GetInvocationList().Cast<Action>())
            {
                try
                {
                    listener();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"HogtieState.{name} handler failed: {e}");
                }
            }
        }

        // ---------------- host side ----------------

        // The host's record of who is hogtied, keyed by account identity rather than
        // client id: client ids are recycled, so an id-keyed entry would stop describing
        // the same person as soon as somebody else took their slot.
        // These exist only while hosting; ending a session leaves them empty.
        private readonly struct Identity : IEquatable<Identity>
        {
            public readonly bool Steam;
            public readonly ulong Id;
            public Identity(bool steam, ulong id) { Steam = steam; Id = id; }

            public bool Equals(Identity other) => Steam == other.Steam && Id == other.Id;
            public override bool Equals(object obj) => obj is Identity other && Equals(other);
            public override int GetHashCode() => Id.GetHashCode() * 397 ^ Steam.GetHashCode();
            public override string ToString() => Steam ? $"steam:{Id}" : $"client:{Id}";
        }

        private static readonly HashSet<Identity> _hostIdentities = new HashSet<Identity>();
        private static HashSet<ulong> _lastBroadcast = new HashSet<ulong>();

        // The identity the record is keyed by: the Steam id when the player has one,
        // the id the game gave them when there is nothing else to tell them apart by.
        private static bool TryGetIdentity(ulong clientId, out Identity identity)
        {
            identity = default;
            var candidate = Players.ByClientId(clientId);
            if (candidate == null)
            {
                return false;
            }

            var manager = GameNetworkManager.Instance;
            if (manager == null || manager.disableSteam)
            {
                // Sessions without Steam: there is no account to ask for.
                identity = new Identity(false, clientId);
                return true;
            }

            // The Steam id arrives with the first player-values packet. Until then this
            // client cannot be identified -- and keying them by client id meanwhile
            // would attach the entry to whoever else is holding that id by then.
            if (!candidate.sentPlayerValues)
            {
                return false;
            }

            // A Steam id of zero is treated as having no account, and the player falls back to
            // being keyed by client id.
            identity = candidate.playerSteamId != 0UL
                ? new Identity(true, candidate.playerSteamId)
                : new Identity(false, clientId);
            return true;
        }

        /// <summary>Whether the host can tell this client apart well enough to record them.</summary>
        internal static bool HostCanIdentify(ulong clientId) => TryGetIdentity(clientId, out _);

        internal static bool HostIsHogtied(ulong clientId)
        {
            return TryGetIdentity(clientId, out var identity)
                && _hostIdentities.Contains(identity);
        }

        internal static bool HostSet(ulong clientId, bool hogtied)
        {
            // False means nothing was recorded, either because this copy is not hosting or because
            // the client cannot be identified yet. True is returned even when the player was
            // already in the requested state.
            if (!Players.IsHost || !TryGetIdentity(clientId, out var identity))
            {
                return false;
            }

            if (hogtied ? _hostIdentities.Add(identity) : _hostIdentities.Remove(identity))
            {
                Plugin.Log.LogInfo($"{(hogtied ? "Hogtied" : "Untied")} {Players.NameOf(clientId)} ({identity})");
            }

            // Runs even when the record did not change. HostTick broadcasts only if the connected,
            // hogtied set differs from the last one sent.
            HostTick();
            return true;
        }

        /// <summary>
        /// Only connected clients are listed. An identity whose player has left stays in the record
        /// and counts again when the same account reconnects.
        /// </summary>
        internal static ulong[] HostConnectedHogtied()
        {
            return Players.ConnectedClientIds()
                .Where(HostIsHogtied)
                .OrderBy(id => id)
                .ToArray();
        }

        /// <summary>Rebroadcasts whenever who is hogtied changes for any reason.</summary>
        internal static void HostTick()
        {
            if (!Players.IsHost)
            {
                return;
            }

            // Compared with what was last sent rather than with the record, so a disconnect or a
            // late-identified reconnect also triggers a broadcast.
            var now = new HashSet<ulong>(HostConnectedHogtied());
            if (now.SetEquals(_lastBroadcast))
            {
                return;
            }

            Net.Messages.BroadcastState(now.ToArray());
            // Stored only after sending, so if BroadcastState throws, the next tick tries again.
            _lastBroadcast = now;
        }

        /// <summary>Back to nobody hogtied. Called when a session ends.</summary>
        internal static void Reset()
        {
            _hostIdentities.Clear();
            _lastBroadcast = new HashSet<ulong>();
            // Changed is raised only when there was someone to untie.
            if (_clientIds.Count == 0)
            {
                return;
            }

            _clientIds.Clear();
            Raise(Changed, nameof(Changed));
        }
    }
}
