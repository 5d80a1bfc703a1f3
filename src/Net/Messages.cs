using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Hogtied.Host;
using Hogtied.Shared;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Hogtied.Net;

/// <summary>
/// Every network message the mod sends, in both directions:
///
///  - hello:  a client says hi; the host answers with the current hogtie list and vote
///  - state:  the host's hogtie list, broadcast whenever it changes
///  - vote:   the host's open-vote snapshot, broadcast whenever the vote changes
///  - cmd:    a client's chat command, forwarded to the host to validate and run
///  - notice: a private chat line from the host to one client
///
/// Named messages (CustomMessagingManager) have no RPC permission switch, so
/// remote peers can send anything they like; every handler checks who sent it
/// and whether a local NetworkManager is running at all.
/// </summary>
public static class Messages
{
    public const string Hello = "Hogtied.Hello";
    public const string State = "Hogtied.State";
    public const string Vote = "Hogtied.Vote";
    public const string Command = "Hogtied.Command";
    public const string Notice = "Hogtied.Notice";

    /// <summary>How long the host waits for a client's hello before warning that they probably don't have the mod installed.</summary>
    private const float HelloTimeoutSeconds = 20f;

    /// <summary>How long a client waits for the host to answer its hello before treating the host as modless.</summary>
    private const float HostReplyGraceSeconds = 10f;

    /// <summary>How many times a client tries to send hello before giving up.</summary>
    private const int MaxHelloAttempts = 5;

    /// <summary>Longest /command a client is allowed to send, which caps the bytes it can spray at the host per chat message.</summary>
    private const int MaxCommandLength = 256;

    /// <summary>Longest notice a host will send to a client, which caps what it can make the client print.</summary>
    private const int MaxNoticeLength = 512;

    /// <summary>
    /// The manager the handlers are registered on. A different CustomMessagingManager instance
    /// makes EnsureRegistered register again.
    /// </summary>
    private static CustomMessagingManager _registeredOn;

    /// <summary>
    /// The StartOfRound instance whose session is current; only its own
    /// OnDestroy ends the session.
    /// </summary>
    private static StartOfRound _session;

    /// <summary>
    /// Host-side bookkeeping: clients that sent hello, when each remote client connected, and
    /// clients already warned about. Cleared at session start and end.
    /// </summary>
    private static readonly HashSet<ulong> _hasMod = new HashSet<ulong>();
    private static readonly Dictionary<ulong, float> _connectedAt = new Dictionary<ulong, float>();
    private static readonly HashSet<ulong> _warned = new HashSet<ulong>();

    /// <summary>
    /// Client-side hello state. _helloSent is set only after a send succeeds, and _helloSentAt
    /// starts the grace period used by AwaitingHostReply.
    /// </summary>
    private static bool _helloSent;
    private static int _helloAttempts;
    private static float _helloSentAt;
    private static bool _hostReplied;

    public static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Awake"),
            postfix: new HarmonyMethod(typeof(Messages), nameof(SessionStartPostfix)));
        harmony.Patch(AccessTools.Method(typeof(StartOfRound), "OnDestroy"),
            postfix: new HarmonyMethod(typeof(Messages), nameof(SessionEndPostfix)));
        harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), "ConnectClientToPlayerObject"),
            postfix: new HarmonyMethod(typeof(Messages), nameof(LocalPlayerReadyPostfix)));
        harmony.Patch(AccessTools.Method(typeof(StartOfRound), "OnClientConnect"),
            postfix: new HarmonyMethod(typeof(Messages), nameof(ClientConnectPostfix)));
        harmony.Patch(AccessTools.Method(typeof(StartOfRound), "OnClientDisconnect"),
            postfix: new HarmonyMethod(typeof(Messages), nameof(ClientDisconnectPostfix)));
    }

    /// <summary>Whether the host runs the mod: this machine is the host, or the host has answered this client's hello.</summary>
    public static bool HostHasMod => Players.IsHost || _hostReplied;

    /// <summary>
    /// True while a client has not heard back from the host and the grace
    /// period after its hello has not yet run out.
    /// </summary>
    internal static bool AwaitingHostReply =>
        !HostHasMod && (!_helloSent || Time.realtimeSinceStartup - _helloSentAt < HostReplyGraceSeconds);

    /// <summary>
    /// True for the host itself and for every client that has announced
    /// itself with hello.
    /// </summary>
    public static bool HasMod(ulong clientId) =>
        clientId == NetworkManager.ServerClientId || clientId == Players.LocalClientId && Players.IsHost || _hasMod.Contains(clientId);

    /// <summary>
    /// Hands a chat command to the host to run; on the host it runs right away.
    /// </summary>
    public static void SendCommand(string command)
    {
        var nm = NetworkManager.Singleton;
        // Nothing is sent while the network isn't listening, and blank input is dropped here
        // rather than sent.
        if (nm == null || !nm.IsListening || string.IsNullOrWhiteSpace(command))
        {
            return;
        }

        // The host caps the length again on receipt, because a remote sender need not respect
        // this. For example, a 300-character command is cut to its first 256.
        var text = command.Trim();
        if (text.Length > MaxCommandLength)
        {
            text = text.Substring(0, MaxCommandLength);
        }

        // The host needs no message to itself, so it runs the command directly with its own client
        // id.
        if (nm.IsServer)
        {
            HandleCommand(nm.LocalClientId, text);
            return;
        }

        // Registers first so the host's notice reply has a handler to land on.
        EnsureRegistered();
        // Strings are written as two-byte characters plus a length, so 256 characters take about
        // 516 bytes, well inside the 4096-byte limit.
        using var writer = new FastBufferWriter(64, Allocator.Temp, 4096);
        writer.WriteValueSafe(text, false);
        nm.CustomMessagingManager.SendNamedMessage(Command, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Applies the hogtie list locally and sends it to every remote client
    /// that has the mod.
    /// </summary>
    internal static void BroadcastState(ulong[] hogtiedClientIds)
    {
        // Applied locally first, so the host's own view updates even when no remote client has the
        // mod.
        HogtieState.ApplyFromHost(hogtiedClientIds);

        // Clients without the mod never get State or Vote. They only see announcements.
        var recipients = RemoteModdedClients();
        if (recipients.Count == 0)
        {
            return;
        }

        using var writer = WriteState(hogtiedClientIds);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
            State, recipients, writer, NetworkDelivery.ReliableSequenced);
    }

    internal static void BroadcastVote(VoteSnapshot snapshot)
    {
        VoteState.Apply(snapshot);

        var recipients = RemoteModdedClients();
        if (recipients.Count == 0)
        {
            return;
        }

        using var writer = WriteVote(snapshot);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
            Vote, recipients, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>Sends one player a chat line of their own.</summary>
    internal static void SendNotice(ulong clientId, string text)
    {
        // A notice for this machine is printed directly, which also covers the host replying to
        // itself.
        if (clientId == Players.LocalClientId)
        {
            ShowNotice(text);
            return;
        }

        var nm = NetworkManager.Singleton;
        // Only the server sends Notice. A client cannot push notices to other clients.
        if (nm == null || !nm.IsServer)
        {
            return;
        }

        using var writer = new FastBufferWriter(64, Allocator.Temp, 4096);
        // At 512 characters the payload is about 1028 bytes, under the 4096-byte limit.
        writer.WriteValueSafe(Truncate(text, MaxNoticeLength), false);
        nm.CustomMessagingManager.SendNamedMessage(Notice, clientId, writer, NetworkDelivery.ReliableSequenced);
    }

    internal static void ShowNotice(string text)
    {
        // Dropped, not queued, if the HUD or local player isn't up yet.
        if (HUDManager.Instance == null || GameNetworkManager.Instance?.localPlayerController == null)
        {
            return;
        }

        HUDManager.Instance.AddChatMessage(ChatCommands.Prefix + text);
    }

    internal static void HostTick()
    {
        if (!Players.IsHost)
        {
            return;
        }

        var now = Time.realtimeSinceStartup;
        // Iterates a copy because entries are removed inside the loop.
        foreach (var client in _connectedAt.ToList())
        {
            // A client is warned at most once per connection, and never once it has said hello.
            if (_hasMod.Contains(client.Key) || _warned.Contains(client.Key))
            {
                continue;
            }

            if (!Players.IsConnected(client.Key))
            {
                _connectedAt.Remove(client.Key);
                continue;
            }

            // For example, a client that connected at 100 s and is still silent is warned on the
            // first tick at or after 120 s.
            if (now - client.Value >= HelloTimeoutSeconds)
            {
                _warned.Add(client.Key);
                Plugin.Log.LogWarning(
                    $"Client {client.Key} ({Players.NameOf(client.Key)}) has not sent {Hello} after {HelloTimeoutSeconds:0}s; they probably do not have Hogtied installed.");
            }
        }
    }

    private static List<ulong> RemoteModdedClients()
    {
        var nm = NetworkManager.Singleton;
        // On a non-server this yields no recipients, so broadcasts only apply locally.
        if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null)
        {
            return new List<ulong>();
        }

        return nm.ConnectedClientsIds.Where(id => id != nm.LocalClientId && _hasMod.Contains(id)).ToList();
    }

    private static FastBufferWriter WriteState(ulong[] ids)
    {
        // The size is the initial capacity only: three ids start at 40 bytes, and the writer can
        // grow to 65536.
        var writer = new FastBufferWriter(16 + 8 * ids.Length, Allocator.Temp, 65536);
        VoteSnapshot.WriteIds(writer, ids);
        return writer;
    }

    private static FastBufferWriter WriteVote(VoteSnapshot snapshot)
    {
        var writer = new FastBufferWriter(snapshot.MaxSize, Allocator.Temp, 65536);
        snapshot.Write(writer);
        return writer;
    }

    private static void EnsureRegistered()
    {
        var cmm = NetworkManager.Singleton?.CustomMessagingManager;
        // Registering on the same manager again is skipped. A new manager gets a fresh
        // registration.
        if (cmm == null || cmm == _registeredOn)
        {
            return;
        }

        cmm.RegisterNamedMessageHandler(Hello, OnHello);
        cmm.RegisterNamedMessageHandler(State, OnState);
        cmm.RegisterNamedMessageHandler(Vote, OnVote);
        cmm.RegisterNamedMessageHandler(Command, OnCommand);
        cmm.RegisterNamedMessageHandler(Notice, OnNotice);
        _registeredOn = cmm;

        Plugin.Log.LogDebug("Registered named messages");
    }

    private static void Unregister()
    {
        var cmm = NetworkManager.Singleton?.CustomMessagingManager;
        // Handlers are removed only from the manager they were put on. The field is cleared
        // regardless, so the next EnsureRegistered registers again.
        if (cmm != null && cmm == _registeredOn)
        {
            cmm.UnregisterNamedMessageHandler(Hello);
            cmm.UnregisterNamedMessageHandler(State);
            cmm.UnregisterNamedMessageHandler(Vote);
            cmm.UnregisterNamedMessageHandler(Command);
            cmm.UnregisterNamedMessageHandler(Notice);
        }
        _registeredOn = null;
    }

    private static void ResetSession()
    {
        _helloSent = false;
        _helloAttempts = 0;
        _helloSentAt = 0f;
        _hostReplied = false;
        _hasMod.Clear();
        _connectedAt.Clear();
        _warned.Clear();
        VoteManager.Reset();
        HogtieState.Reset();
        VoteState.Reset();
    }

    private static void SessionStartPostfix(StartOfRound __instance)
    {
        try
        {
            // Reset runs before the handlers are rebound, so no message is processed against the
            // previous session's sets.
            ResetSession();
            _session = __instance;
            // Unregister first so EnsureRegistered always rebinds, even on the same manager.
            Unregister();
            EnsureRegistered();
            HostTicker.Ensure();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Session start failed: {e}");
        }
    }

    private static void SessionEndPostfix(StartOfRound __instance)
    {
        // Ignores OnDestroy from any StartOfRound other than the current one, so it can't wipe the
        // state of the session that replaced it.
        if (!ReferenceEquals(__instance, _session))
        {
            return;
        }

        try
        {
            Unregister();
            ResetSession();
            _session = null;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Session end failed: {e}");
        }
    }

    private static void LocalPlayerReadyPostfix(PlayerControllerB __instance)
    {
        // Hello goes out at most once per session. Testing players never send it.
        if (__instance.isTestingPlayer || _helloSent)
        {
            return;
        }

        TrySendHello();
    }

    internal static void ClientTick()
    {
        // Only retries after an attempt that was counted but didn't finish sending, up to
        // MaxHelloAttempts in total.
        if (!_helloSent && _helloAttempts > 0 && _helloAttempts < MaxHelloAttempts)
        {
            TrySendHello();
        }
    }

    /// <summary>
    /// Sends hello to the host once the network is listening; on the host it
    /// only marks hello as sent and refreshes the hogtie state.
    /// </summary>
    private static void TrySendHello()
    {
        try
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening)
            {
                return;
            }

            // Counted before sending, so a throwing send still uses up an attempt.
            _helloAttempts++;
            EnsureRegistered();
            // The host doesn't message itself. Marking hello as sent stops retries.
            if (nm.IsServer)
            {
                _helloSent = true;
                HogtieState.HostTick();
                return;
            }

            using var writer = new FastBufferWriter(32, Allocator.Temp, 1024);
            // Must match the version the host compares against in OnHello.
            writer.WriteValueSafe("0.1.0", false);
            nm.CustomMessagingManager.SendNamedMessage(Hello, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            _helloSent = true;
            _helloSentAt = Time.realtimeSinceStartup;
            Plugin.Log.LogInfo("Sent hello to host");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Sending hello failed (attempt {_helloAttempts}): {e}");
        }
    }

    private static void ClientConnectPostfix(ulong clientId)
    {
        // The host never tracks itself.
        if (!Players.IsHost || clientId == Players.LocalClientId)
        {
            return;
        }

        // A reconnect under the same id restarts the hello timer and allows one new warning.
        _connectedAt[clientId] = Time.realtimeSinceStartup;
        _warned.Remove(clientId);
    }

    private static void ClientDisconnectPostfix(ulong clientId)
    {
        if (!Players.IsHost || clientId == Players.LocalClientId)
        {
            return;
        }

        try
        {
            // The mod flag is dropped, so a reused id must say hello again before receiving State
            // or Vote.
            _hasMod.Remove(clientId);
            _connectedAt.Remove(clientId);
            _warned.Remove(clientId);
            VoteManager.OnPlayerLeft(clientId);
            HogtieState.HostTick();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Handling disconnect of {clientId} failed: {e}");
        }
    }

    private static void OnHello(ulong sender, FastBufferReader reader)
    {
        try
        {
            var nm = NetworkManager.Singleton;
            // Only the server handles hello, and it ignores any from its own id.
            if (nm == null || !nm.IsServer || sender == nm.LocalClientId)
            {
                return;
            }

            reader.ReadValueSafe(out string version, false);
            // A version mismatch is only logged. The sender is still treated as having the mod.
            if (version != "0.1.0")
            {
                Plugin.Log.LogWarning($"Client {sender} ({Players.NameOf(sender)}) runs Hogtied {version}, host runs 0.1.0");
            }

            _hasMod.Add(sender);
            Plugin.Log.LogInfo($"Hello from client {sender} ({Players.NameOf(sender)})");

            // State is always sent back, even when empty, so the client can tell the host has the
            // mod. The vote follows only if one is open.
            using (var state = WriteState(HogtieState.HostConnectedHogtied()))
            {
                nm.CustomMessagingManager.SendNamedMessage(State, sender, state, NetworkDelivery.ReliableSequenced);
            }

            var snapshot = VoteManager.CurrentSnapshot();
            if (snapshot != null)
            {
                using var vote = WriteVote(snapshot);
                nm.CustomMessagingManager.SendNamedMessage(Vote, sender, vote, NetworkDelivery.ReliableSequenced);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Handling {Hello} from {sender} failed: {e}");
        }
    }

    private static void OnState(ulong sender, FastBufferReader reader)
    {
        try
        {
            if (!FromHost(sender))
            {
                return;
            }
            // Any State or Vote from the host counts as the host's reply to hello.
            _hostReplied = true;

            var ids = VoteSnapshot.ReadIds(reader);
            HogtieState.ApplyFromHost(ids);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Handling {State} failed: {e}");
        }
    }

    private static void OnVote(ulong sender, FastBufferReader reader)
    {
        try
        {
            if (!FromHost(sender))
            {
                return;
            }
            _hostReplied = true;

            var snapshot = VoteSnapshot.Read(reader);
            VoteState.Apply(snapshot);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Handling {Vote} failed: {e}");
        }
    }

    private static void OnNotice(ulong sender, FastBufferReader reader)
    {
        try
        {
            if (!FromHost(sender))
            {
                return;
            }

            reader.ReadValueSafe(out string text, false);
            // Truncated again because the text comes from the network.
            ShowNotice(Truncate(text, MaxNoticeLength));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Handling {Notice} failed: {e}");
        }
    }

    private static void OnCommand(ulong sender, FastBufferReader reader)
    {
        try
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || sender == nm.LocalClientId)
            {
                return;
            }

            reader.ReadValueSafe(out string text, false);
            // Capped again here, since a client can send a longer string than SendCommand allows.
            HandleCommand(sender, Truncate(text, MaxCommandLength));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Handling {Command} from {sender} failed: {e}");
        }
    }

    private static void HandleCommand(ulong sender, string text)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return;
        }

        // A missing slash is added, so "hogtie bob" runs as "/hogtie bob".
        var command = trimmed.StartsWith("/") ? trimmed : "/" + trimmed;
        if (!ChatCommands.Handle(sender, command))
        {
            ChatCommands.Reply(sender, $"Unknown command '{trimmed}'.");
        }
    }

    private static bool FromHost(ulong sender)
    {
        var nm = NetworkManager.Singleton;
        // True only on a client, for a message from the server's id.
        return nm != null && !nm.IsServer && sender == NetworkManager.ServerClientId;
    }

    /// <summary>
    /// Null becomes an empty string.
    /// </summary>
    private static string Truncate(string text, int max) =>
        text != null && text.Length > max ? text.Substring(0, max) : text ?? "";
}
