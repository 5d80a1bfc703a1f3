using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Hogtied.Net;
using Hogtied.Shared;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Hogtied.Host
{
    /// <summary>
    /// The game RPCs the host refuses from a hogtied player, and what it does when one is refused. Refusals are only logged; the sender is never told why.
    /// </summary>
    internal static class HostRejections
    {
        private const string BellRootName = "BellDinger";

        /// How long a lever pull made by a player stays valid: a start or end of the game from that player is still let through within this time, even if
        /// they were hogtied in between.
        private const float LeverPullWindowSeconds = 10f;

        private static readonly HashSet<ulong> _knownHogtied = new HashSet<ulong>();

        // The latest lever pull per player: whether it was a start, and when it happened.
        private static readonly Dictionary<ulong, (bool start, float at)> _acceptedPulls =
            new Dictionary<ulong, (bool start, float at)>();

        public static void Install(Harmony harmony)
        {
            // A start of the game from a hogtied player passes only if it pairs with a start pull
            // recorded in the last 10 seconds. When refused, the lever is looked up and the
            // clients are told to cancel the start.
            Refuse(typeof(StartOfRound), nameof(StartOfRound.StartGameServerRpc), call => !TakeAcceptedPull(call.Sender, true),
                _ => CancelLeverStart(null), false, false);
            // This refusal must be registered before the recording gate below. Gates run in order
            // and stop at the first that blocks, so a pull by a hogtied player is never recorded.
            // Only a pull made before the hogtie can later let a start or end through.
            Refuse(typeof(StartMatchLever), nameof(StartMatchLever.PlayLeverPullEffectsServerRpc), null,
                call => { if (call.Arg<bool>(0)) CancelLeverStart(call.Target<StartMatchLever>()); }, false, false);
            // Never blocks. It only records the sender's pull, with argument 0 marking a start,
            // and overwrites any earlier pull by that player.
            RpcGate.Block(typeof(StartMatchLever), nameof(StartMatchLever.PlayLeverPullEffectsServerRpc),
                call => { _acceptedPulls[call.Sender] = (call.Arg<bool>(0), Time.realtimeSinceStartup); return false; });
            // Ending the game has no undo step. It passes only when paired with an end pull made
            // within the window.
            Refuse(typeof(StartOfRound), nameof(StartOfRound.EndGameServerRpc), call => !TakeAcceptedPull(call.Sender, false));

            // Using the terminal, ringing the bell and the deposit desk's noise and patience.
            Refuse(typeof(Terminal), nameof(Terminal.SetTerminalInUseServerRpc), call => call.Arg<bool>(0), call => call.Target<Terminal>().KickOffTerminalClientRpc());
            // Only triggers that sit on or under the bell object are refused. Other animated
            // triggers pass.
            Refuse(typeof(AnimatedObjectTrigger), nameof(AnimatedObjectTrigger.UpdateAnimTriggerServerRpc), call => IsBell(call.Instance));
            // Quiet refusals are logged at debug level only.
            Refuse(typeof(DepositItemsDesk), nameof(DepositItemsDesk.SetTimesHeardNoiseServerRpc), null, null, true);
            Refuse(typeof(DepositItemsDesk), nameof(DepositItemsDesk.SetPatienceServerRpc), null, null, true);

            // Furniture build mode: placing and storing are refused, and a refused placement is put back where it was.
            Refuse(typeof(ShipBuildModeManager), nameof(ShipBuildModeManager.PlaceShipObjectServerRpc), null, RestoreFurniture);
            Refuse(typeof(ShipBuildModeManager), nameof(ShipBuildModeManager.StoreObjectServerRpc));

            // Grabbing a tool (anything that is not scrap) is refused, and the grabber is told the grab failed.
            Refuse(typeof(PlayerControllerB), nameof(PlayerControllerB.GrabObjectServerRpc), call => IsToolGrab(call.Arg<NetworkObjectReference>(0)),
                call => call.Target<PlayerControllerB>().GrabObjectClientRpc(false, call.Arg<NetworkObjectReference>(0)),
                false, true);

            // The ship's lights: a refused toggle sends the current light state back out, and the switch's animation is put back.
            Refuse(typeof(ShipLights), nameof(ShipLights.SetShipLightsServerRpc), null,
                call => { var l = call.Target<ShipLights>(); l.SetShipLightsClientRpc(l.areLightsOn); }, false, false);
            Refuse(typeof(AnimatedObjectTrigger), nameof(AnimatedObjectTrigger.UpdateAnimServerRpc), call => IsShipLightSwitch(call.Target<AnimatedObjectTrigger>()),
                call => { var button = call.Target<AnimatedObjectTrigger>(); button.UpdateAnimClientRpc(button.boolValue, false, -1); }, false, false);

            HogtieState.Changed += OnHogtiedChanged;
        }

        private static void Refuse(Type type, string rpcName, Func<RpcCall, bool> when = null, Action<RpcCall> onBlocked = null, bool quiet = false,
            bool includeHost = false)
        {
            string name = type.Name + "." + rpcName;
            // The host's own calls pass unless includeHost is set.
            RpcGate.Block(type, rpcName, call => (includeHost || !call.FromHost) && HogtieState.HostIsHogtied(call.Sender) && (when == null || when(call)),
                call =>
                {
                    string message = $"Refused {name} from hogtied {Players.NameOf(call.Sender)} ({call.Sender})";
                    if (quiet) Plugin.Log.LogDebug(message);
                    else Plugin.Log.LogInfo(message);
                    onBlocked?.Invoke(call);
                });
        }

        /// <summary>Whether this lever RPC pairs with an in-window pull of the same kind by the same player, and if so uses it up.</summary>
        private static bool TakeAcceptedPull(ulong sender, bool start)
        {
            // The entry survives when its kind doesn't match. Example: a pull at 100.0 s still
            // allows a call at 109.5 s, but a call at 110.5 s is refused.
            if (!_acceptedPulls.TryGetValue(sender, out var pull) || pull.start != start || Time.realtimeSinceStartup - pull.at > LeverPullWindowSeconds) return false;
            // One pull lets through at most one start or end.
            _acceptedPulls.Remove(sender);
            Plugin.Log.LogInfo($"Allowing {(start ? "start" : "end")} of game from hogtied {Players.NameOf(sender)} ({sender}): pull began before the hogtie");
            return true;
        }

        /// <summary>Tells the clients to cancel the start of the game, as long as the ship is still in orbit, no level is loading and the lever does not
        /// count as pulled.</summary>
        private static void CancelLeverStart(StartMatchLever lever)
        {
            var round = StartOfRound.Instance;
            // Once the level is loading or the ship has left orbit, the start can no longer be
            // cancelled, so nothing is sent.
            if (round == null || !round.inShipPhase || round.beganLoadingNewLevel) return;
            // The StartGame refusal passes null, so the lever is found in the scene.
            if (lever == null) lever = Object.FindObjectOfType<StartMatchLever>();
            if (lever == null || lever.leverHasBeenPulled) return;
            lever.CancelStartGameClientRpc();
        }

        private static bool IsBell(NetworkBehaviour trigger)
        {
            // Walks from the trigger itself up through every parent. A match on any ancestor's
            // name counts.
            for (var t = trigger.transform; t != null; t = t.parent)
                if (t.name == BellRootName) return true;
            return false;
        }

        /// <summary>Whether a boolean animated trigger toggles the ship's lights.</summary>
        private static bool IsShipLightSwitch(AnimatedObjectTrigger aot)
        {
            if (aot == null || !aot.isBool) return false;
            // Only persistent (inspector-assigned) listeners are checked. Listeners added at
            // runtime with AddListener are not seen.
            foreach (var interact in aot.GetComponents<InteractTrigger>())
            {
                var onInteract = interact.onInteract;
                if (onInteract == null) continue;
                for (var i = 0; i < onInteract.GetPersistentEventCount(); i++)
                    if (onInteract.GetPersistentTarget(i) is ShipLights && onInteract.GetPersistentMethodName(i) == nameof(ShipLights.ToggleShipLights))
                        return true;
            }
            return false;
        }

        private static bool IsToolGrab(NetworkObjectReference reference)
        {
            if (!reference.TryGet(out var networkObject)) return false;
            var grabbable = networkObject.GetComponentInChildren<GrabbableObject>();
            // An item with no itemProperties is not counted as a tool.
            return grabbable != null && grabbable.itemProperties != null && !grabbable.itemProperties.isScrap;
        }

        /// <summary>Sends the piece of furniture back to where it was placed before.</summary>
        private static void RestoreFurniture(RpcCall call)
        {
            // Argument 2 is the reference to the piece being placed.
            var reference = call.Arg<NetworkObjectReference>(2);
            if (!reference.TryGet(out var networkObject)) return;
            var placeable = networkObject.GetComponentInChildren<PlaceableShipObject>();
            if (placeable == null || placeable.placeObjectCollider == null || placeable.mainMesh == null) return;
            // A piece in storage is not put back on the floor.
            if (StartOfRound.Instance.unlockablesList.unlockables[placeable.unlockableID].inStorage) return;
            call.Target<ShipBuildModeManager>().PlaceShipObjectClientRpc(placeable.placeObjectCollider.transform.position,
                placeable.mainMesh.transform.eulerAngles, reference, -1);
        }

        private static void OnHogtiedChanged()
        {
            // Ids are diffed against the previous snapshot, so a player who was untied and tied
            // again counts as newly hogtied.
            var current = HogtieState.HogtiedClientIds.ToArray();
            var newlyHogtied = current.Where(id => !_knownHogtied.Contains(id)).ToArray();
            // The known set is updated before the host check, so it tracks changes on every peer.
            _knownHogtied.Clear();
            _knownHogtied.UnionWith(current);

            if (!Players.IsHost) return;
            foreach (var clientId in newlyHogtied)
            {
                // Each step catches its own exceptions, so a failed drop does not stop the
                // terminal kick.
                ForceDropIfUnmodded(clientId);
                KickOffTerminal(clientId);
            }
        }

        /// <summary>Kicks a newly hogtied player off the terminal if they are the one using it.</summary>
        private static void KickOffTerminal(ulong clientId)
        {
            try
            {
                // The host is never kicked off.
                if (clientId == NetworkManager.ServerClientId) return;
                var terminal = Object.FindObjectOfType<Terminal>();
                if (terminal == null || terminal.placeableObject == null || !terminal.placeableObject.inUse || terminal.terminalTrigger == null) return;
                var player = Players.ByClientId(clientId);
                if (player == null || !player.inSpecialInteractAnimation || player.currentTriggerInAnimationWith != terminal.terminalTrigger) return;
                // The kick goes to everyone at the terminal, so it is skipped while another player is also at it.
                foreach (var other in Players.Connected())
                    if (other.Key != clientId && other.Value.currentTriggerInAnimationWith == terminal.terminalTrigger) return;
                Plugin.Log.LogInfo($"Kicking {Players.NameOf(clientId)} ({clientId}) off the terminal: hogtied");
                terminal.KickOffTerminalClientRpc();
            }
            catch (Exception e) { Plugin.Log.LogError($"Terminal kick for {clientId} failed: {e}"); }
        }

        /// <summary>Makes a newly hogtied player without the mod drop everything they hold; players with the mod and the host are left alone.</summary>
        private static void ForceDropIfUnmodded(ulong clientId)
        {
            try
            {
                // Players with the mod, and the host, keep their items.
                if (clientId == NetworkManager.ServerClientId || Messages.HasMod(clientId)) return;
                var player = Players.ByClientId(clientId);
                if (player == null) return;
                Plugin.Log.LogInfo($"Forcing {Players.NameOf(clientId)} ({clientId}) to drop held items: no Hogtied hello");
                player.DropAllHeldItemsAndSyncNonexact();
            }
            catch (Exception e) { Plugin.Log.LogError($"Forced drop for {clientId} failed: {e}"); }
        }
    }
}
