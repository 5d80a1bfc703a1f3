/*
 * Answers who is host, who is local, and which player script belongs to a netcode client id. It
 * does this by reading StartOfRound's ClientPlayerList and allPlayerScripts at the moment of each
 * call. Lookups return null, false, 0 or an empty list when StartOfRound or the network manager is
 * absent. Every index is bounds-checked before allPlayerScripts is read.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Hogtied.Shared
{
    /// <summary>
    /// Player lookups and role checks.
    ///
    /// Keyed by netcode client id, never the slot/index into StartOfRound.allPlayerScripts,
    /// and never a PlayerControllerB instance snapshot across frames: players move slots on
    /// join/leave and PlayerControllerB instances are reused. Resolve both ways at the
    /// moment of use.
    /// </summary>
    public static class Players
    {
        /// <summary>
        /// True only while the NetworkManager is listening as the server, so it is false before a
        /// session starts and after it stops.
        /// </summary>
        public static bool IsHost => NetworkManager.Singleton != null
            && NetworkManager.Singleton.IsListening
            && NetworkManager.Singleton.IsServer;

        /// <summary>
        /// Falls back to 0 when there is no NetworkManager.
        /// </summary>
        public static ulong LocalClientId
            => NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0UL;

        public static PlayerControllerB Local
            => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        public static bool IsLocal(PlayerControllerB player)
            => player != null && ReferenceEquals(player, Local);

        /// <summary>
        /// Membership in ClientPlayerList is the only test; the player script itself is not
        /// checked.
        /// </summary>
        public static bool IsConnected(ulong clientId)
        {
            var sor = StartOfRound.Instance;
            return sor != null && sor.ClientPlayerList.ContainsKey(clientId);
        }

        /// <summary>ClientPlayerList is netcode clientId -> allPlayerScripts index.</summary>
        public static PlayerControllerB ByClientId(ulong clientId)
        {
            var sor = StartOfRound.Instance;
            if (sor == null || !sor.ClientPlayerList.TryGetValue(clientId, out var index))
            {
                return null;
            }

            var players = sor.allPlayerScripts;
            // An index outside allPlayerScripts yields null rather than an exception.
            return index >= 0 && index < players.Length ? players[index] : null;
        }

        /// <summary>Reverse lookup: the client id that currently owns a player script.</summary>
        public static bool TryGetClientId(PlayerControllerB player, out ulong clientId)
        {
            var sor = StartOfRound.Instance;
            if (sor != null && player != null)
            {
                // A linear scan comparing by reference, so it finds whichever client id currently
                // maps to this exact script instance.
                foreach (var kvp in sor.ClientPlayerList)
                {
                    if (kvp.Value >= 0 && kvp.Value < sor.allPlayerScripts.Length
                        && ReferenceEquals(sor.allPlayerScripts[kvp.Value], player))
                    {
                        clientId = kvp.Key;
                        return true;
                    }
                }
            }

            clientId = 0UL;
            return false;
        }

        public static string NameOf(ulong clientId)
        {
            var p = ByClientId(clientId);
            // An id that cannot be resolved still gets a printable name, for example "Player 3".
            return p != null ? p.playerUsername : $"Player {clientId}";
        }

        public static List<ulong> ConnectedClientIds()
        {
            var sor = StartOfRound.Instance;
            // The keys are copied into a new list, so callers get a snapshot. That snapshot may
            // include ids whose index Connected would skip.
            return sor != null ? new List<ulong>(sor.ClientPlayerList.Keys) : new List<ulong>();
        }

        /// <summary>Connected players as (clientId, player) pairs.</summary>
        public static List<KeyValuePair<ulong, PlayerControllerB>> Connected()
        {
            var result = new List<KeyValuePair<ulong, PlayerControllerB>>();
            var sor = StartOfRound.Instance;
            if (sor == null)
            {
                return result;
            }

            foreach (var kvp in sor.ClientPlayerList)
            {
                // Ids whose index is out of range, or whose script slot is null, are left out.
                if (kvp.Value >= 0 && kvp.Value < sor.allPlayerScripts.Length && sor.allPlayerScripts[kvp.Value] != null)
                {
                    result.Add(new KeyValuePair<ulong, PlayerControllerB>(kvp.Key, sor.allPlayerScripts[kvp.Value]));
                }
            }

            return result;
        }
    }
}
