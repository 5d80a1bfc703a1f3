/*
 * Drives the plugin's rules in-process through helpers imported statically from Here: each fact
 * seats players, sends chat commands, network messages and RPC deliveries, and skips simulated
 * time. It then checks the chat transcript, the printed log text or the plugin's state. xUnit
 * builds a fresh instance per fact, so the constructor's Host call resets the session before every
 * test. The shared collection keeps these facts from running in parallel against the same global
 * game objects. Echo at the end supplies an RPC that re-enters itself, so the gate's handling of
 * calls within one delivery can be observed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Hogtied;
using Hogtied.Host;
using Hogtied.Net;
using Hogtied.Shared;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Plugin.Tests.Here;

namespace Plugin.Tests;

/// <summary>The rules, branches and error paths the jobs rest on, in the plugin loaded in this process.</summary>
[Collection("in this process")]
public class RuleTests
{
    /// <summary>
    /// The exact line a blocked local action prints, checked after the game has started.
    /// </summary>
    private const string Tip = "tip: Hogtied: You can't do that while hogtied.";

    public RuleTests()
    {
        Host();
    }

    /// <summary>
    /// Matches a substring on any chat line, so the text may sit inside a longer line such as one
    /// prefixed with a player name.
    /// </summary>
    private static bool Said(string text) => Chat.Any(line => line.Contains(text));

    [Fact]
    public void NameMatcher_PrefersExactThenUniquePrefixThenUniqueSubstring()
    {
        // Ids 0 to 4 cover an exact name that is also a prefix of another name, a duplicated name
        // and an empty name, so each matching tier has a case.
        var players = new[] { "Bob", "Bobby", "Carol", "Carol", "" }
            .Select((name, i) => new KeyValuePair<ulong, PlayerControllerB>((ulong)i, new PlayerControllerB { playerUsername = name }))
            .ToList();
        // A miss maps to ulong.MaxValue so it can never equal one of the seated ids.
        ulong Match(string query) => NameMatcher.TryMatch(query, players, out var id, out _, out _) ? id : ulong.MaxValue;
        string Error(string query) => NameMatcher.TryMatch(query, players, out _, out _, out var error) ? null : error;

        // Case is ignored and the exact match wins, although the query is also a prefix of the
        // name at id 1.
        Assert.Equal(0UL, Match("bob"));
        // Quotes and spaces are stripped, leaving a prefix that only one name has.
        Assert.Equal(1UL, Match("\" Bobb '"));
        Assert.Equal(1UL, Match("obby"));
        Assert.Equal("'bo' matches several players: Bob, Bobby.", Error("bo"));
        // Duplicate names are not collapsed, so two exact hits are reported as ambiguous.
        Assert.Equal("'carol' matches several players: Carol, Carol.", Error("carol"));
        Assert.Equal("No player matches 'zed'.", Error("zed"));
        // Stripping leaves nothing, so the empty-named player at id 4 is never matched.
        Assert.Equal("No player name given.", Error(" \"\" "));
    }

    [Fact]
    public void VoteSnapshot_RoundTripsAndRefusesABadIdCount()
    {
        var sent = new VoteSnapshot
        {
            Id = 7, Kind = VoteKind.Untie, StarterClientId = 2, StarterName = "Bob", TargetClientId = 3, TargetName = "Carol",
            SecondsLeft = 12.5f, Yes = 2, No = 1, Needed = 3, Status = VoteStatus.Failed, YesVoters = new ulong[] { 1, 2 }, NoVoters = new ulong[] { 4 },
        };
        // Starts at MaxSize and may grow up to 65536 bytes.
        var writer = new FastBufferWriter(sent.MaxSize, Allocator.Temp, 65536);
        sent.Write(writer);
        var got = VoteSnapshot.Read(new FastBufferReader(writer, Allocator.Temp));

        Assert.Equal((7, VoteKind.Untie, 2UL, "Bob", 3UL, "Carol", 12.5f), (got.Id, got.Kind, got.StarterClientId, got.StarterName, got.TargetClientId, got.TargetName, got.SecondsLeft));
        Assert.Equal((2, 1, 3, VoteStatus.Failed), (got.Yes, got.No, got.Needed, got.Status));
        Assert.Equal(new ulong[] { 1, 2 }, got.YesVoters);
        Assert.Equal(new ulong[] { 4 }, got.NoVoters);
        // The buffer holds only an id count; both a negative count and 1025 must throw.
        foreach (var count in new[] { -1, 1025 })
        {
            var bad = new FastBufferWriter(4, Allocator.Temp);
            bad.WriteValueSafe(count);
            Assert.Throws<InvalidOperationException>(() => VoteSnapshot.ReadIds(new FastBufferReader(bad, Allocator.Temp)));
        }
    }

    [Fact]
    public void ChatCommands_RefuseWhatCannotStartAVote()
    {
        Seat(1, "Bob", 200);
        Seat(2, "Bobby", 300);
        Seat(3, "Joiner", 400);
        // Client 3's player has not sent its values, which the commands report as still joining.
        StartOfRound.Instance.allPlayerScripts[StartOfRound.Instance.ClientPlayerList[3]].sentPlayerValues = false;

        // Each command below meets one refusal in turn: no argument, no match, an ambiguous match,
        // the host's own name, and a joining player.
        Say(0, "/hogtie");
        Say(0, "/hogtie zed");
        Say(0, "/hogtie bo");
        Say(0, "/hogtie alice");
        Say(0, "/hogtie joiner");
        Say(0, "/untie bob");
        // The force-tie makes the next hogtie vote on the same player a duplicate, and the vote on
        // the other player stays running so the untie from client 1 is refused.
        Say(0, "/forcetie bob");
        Say(0, "/hogtie bob");
        Say(0, "/hogtie bobby");
        Say(1, "/untie bob");
        // With debug commands off, the force command is not consumed and shows up as plain chat,
        // so client 1 stays hogtied; the finally block restores the setting for later facts.
        PluginConfig.DebugCommands.Value = false;
        try
        {
            Say(0, "/forceuntie bob");
        }
        finally
        {
            PluginConfig.DebugCommands.Value = true;
        }

        Assert.True(Said("[Hogtied] Usage: /hogtie <name>"));
        Assert.True(Said("No player matches 'zed'."));
        Assert.True(Said("'bo' matches several players: Bob, Bobby."));
        Assert.True(Said("You can't start a hogtie vote on yourself."));
        Assert.True(Said("Joiner is still joining. Try again in a moment."));
        Assert.True(Said("Bob is not hogtied."));
        Assert.True(Said("Bob is already hogtied."));
        Assert.True(Said("[Hogtied] Bob: A vote is already running."));
        Assert.True(Said("<Alice> /forceuntie bob"));
        Assert.True(HogtieState.IsHogtied(1));
    }

    [Fact]
    public void VoteManager_TimesOutAndKeysTheCooldownByAccount()
    {
        Seat(1, "Bob", 200);
        Seat(2, "Carol", 300);
        Seat(3, "Dave", 400);
        Say(1, "/hogtie dave");
        // The skip runs past the vote window, and the frame lets the plugin notice it. The
        // starter's own ballot is the Yes 1, and excluding the target leaves 3 voters, needing 2.
        Time.Skip(31f);
        Frames();
        Assert.True(Said("Vote failed: Dave stays free. Time ran out. Yes 1, No 0, needed 2 of 3."));

        // Bob comes back under another client id, with the same account.
        Unseat(1);
        // The same account under a new client id still meets the cooldown, so it follows the
        // account, while another starter is unaffected.
        Seat(5, "Bob", 200);
        Say(5, "/hogtie dave");
        Assert.True(Said("Bob: Your last vote failed. You can start another in 60s."));
        Say(2, "/hogtie dave");
        Assert.True(Said("Carol wants to hogtie Dave."));
    }

    [Fact]
    public void VoteManager_ReplacesBallotsDropsLeaversAndFailsWithoutCooldownWhenTheTargetLeaves()
    {
        Seat(1, "Bob", 200);
        Seat(2, "Carol", 300);
        Seat(3, "Dave", 400);
        Say(0, "/forcetie dave");
        // The target may start its own untie vote but cannot vote in it.
        Say(3, "/untie dave");
        Say(1, "/yes");
        // The second ballot replaces the first, leaving Yes 0 and No 1.
        Say(1, "/no");
        Assert.Equal((0, 1, 2), (VoteState.Last.Yes, VoteState.Last.No, VoteState.Last.Needed));
        Say(3, "/yes");
        Assert.True(Said("Dave: You can't vote on your own vote."));

        // The leaver's ballot is dropped, and with two voters left, 2 are still needed.
        Unseat(1);
        Assert.Equal((0, 0, 2), (VoteState.Last.Yes, VoteState.Last.No, VoteState.Last.Needed));
        Say(0, "/yes");
        Say(2, "/yes");
        Assert.True(Said("Vote passed: Dave is untied. Yes 2, No 0, needed 2 of 2."));

        Say(2, "/hogtie dave");
        // The target leaving fails the vote, and the immediate new vote shows no cooldown was set.
        Unseat(3);
        Assert.True(Said("Vote failed: Dave stays free. Dave left the lobby."));
        Say(2, "/hogtie alice");
        Assert.True(Said("Carol wants to hogtie Alice."));
    }

    [Fact]
    public void HogtieState_KeysThePlayerByAccountOrWithoutSteamByClientId()
    {
        Seat(1, "Bob", 200);
        Say(0, "/forcetie bob");
        Unseat(1);
        Seat(2, "Bob", 200);
        Time.Skip(1.1f);
        // The skip and frame let the stored tie reach the account's new client id.
        Frames();
        Assert.True(HogtieState.IsHogtied(2));

        // Seated with 0 as its account, the player is logged under its client id.
        Seat(3, "Zed", 0);
        Assert.Contains("(client:3)", Printed(() => Say(0, "/forcetie zed")));

        // Without Steam, ties are keyed by client id, so a rejoin under a new id starts free; the
        // finally block turns Steam back on.
        GameNetworkManager.Instance.disableSteam = true;
        try
        {
            Seat(4, "Carol", 300);
            Say(0, "/forcetie carol");
            Unseat(4);
            Seat(5, "Carol", 300);
            Assert.False(HogtieState.HostIsHogtied(5));
        }
        finally
        {
            GameNetworkManager.Instance.disableSteam = false;
        }
    }

    [Fact]
    public void HostRejections_LetAPullFromBeforeTheHogtieStartTheGameOnceWithinTenSeconds()
    {
        Seat(1, "Bob", 200);
        var round = StartOfRound.Instance;

        // An end call does not use up a start pull.
        Deliver(Ship.Lever, 1601u, 1, w => w.WriteValueSafe(true));
        Say(0, "/forcetie bob");
        Deliver(round, 1104u, 1);
        // The pull recorded before the tie lets one start through.
        Assert.Contains("Allowing start of game from hogtied Bob", Printed(() => Deliver(round, 1102u, 1)));
        Assert.True(GameNetworkManager.Instance.gameHasStarted);
        // The start is used up, so the same call is now refused.
        Assert.Contains("Refused StartOfRound.EndGameServerRpc", Printed(() => Deliver(round, 1104u, 1)));

        // A pull by a hogtied player is never recorded; an older pull no longer counts.
        Deliver(Ship.Lever, 1601u, 1, w => w.WriteValueSafe(false));
        Assert.Contains("Refused StartOfRound.EndGameServerRpc", Printed(() => Deliver(round, 1104u, 1)));
        Say(0, "/forceuntie bob");
        Deliver(Ship.Lever, 1601u, 1, w => w.WriteValueSafe(false));
        Say(0, "/forcetie bob");
        // The skip puts the pull made while free beyond the ten seconds named in the fact.
        Time.Skip(10.5f);
        Deliver(round, 1104u, 1);
        Assert.True(GameNetworkManager.Instance.gameHasStarted);
    }

    [Fact]
    public void HostRejections_LetTheHostsOwnCallsThroughButNotItsToolGrabs()
    {
        Seat(1, "Bob", 200);
        // With no name the force command ties the sender, so the host itself is hogtied from here
        // on.
        Say(0, "/forcetie");
        Say(0, "/forcetie bob");
        var lights = UnityEngine.Object.FindObjectOfType<ShipLights>();
        var alice = StartOfRound.Instance.allPlayerScripts[0];

        // The hogtied host's own call is applied, so the lights stay off; the refused call from
        // client 1 then leaves them off.
        Deliver(lights, 1801u, 0, w => w.WriteValueSafe(false));
        Assert.False(lights.areLightsOn);
        Assert.Contains("Refused ShipLights.SetShipLightsServerRpc from hogtied Bob (1)", Printed(() => Deliver(lights, 1801u, 1, w => w.WriteValueSafe(true))));
        Assert.False(lights.areLightsOn);

        // The host's grab of the shovel is refused, while its grab of the bottle still goes
        // through.
        Deliver(alice, 1401u, 0, w => w.WriteValueSafe((NetworkObjectReference)Ship.Shovel.NetworkObject));
        Deliver(alice, 1401u, 0, w => w.WriteValueSafe((NetworkObjectReference)Ship.Bottle.NetworkObject));
        Assert.False(Ship.Shovel.isHeld);
        Assert.True(Ship.Bottle.isHeld);
    }

    [Fact]
    public void RpcGate_GatesOnlyTheFirstCallOfADeliveryAndSkipsAGateThatThrows()
    {
        var echo = new GameObject("echo");
        echo.AddComponent<NetworkObject>();
        var target = echo.AddComponent<Echo>();
        // Blocks only a first call with depth 0.
        RpcGate.Block(typeof(Echo), nameof(Echo.PingServerRpc), call => call.Arg<int>(0) == 0);
        // Throws on depth 3 and otherwise never blocks.
        RpcGate.Block(typeof(Echo), nameof(Echo.PingServerRpc), call => call.Arg<int>(0) == 3 ? throw new InvalidOperationException("gate broke") : false);

        Deliver(target, 9001u, 1, w => w.WriteValueSafe(0));
        Assert.Empty(target.Ran);
        // Only the delivered call is gated, so the nested depth-0 call runs even though it matches
        // the first gate.
        Deliver(target, 9001u, 1, w => w.WriteValueSafe(1));
        Assert.Equal(new[] { 1, 0 }, target.Ran);
        // The throwing gate is logged and skipped, so the whole chain from 3 down to 0 runs.
        var printed = Printed(() => Deliver(target, 9001u, 1, w => w.WriteValueSafe(3)));
        Assert.Contains("RpcGate: gate on Echo.PingServerRpc threw", printed);
        Assert.Equal(new[] { 1, 0, 3, 2, 1, 0 }, target.Ran);
        // Removes the object so it does not linger into later facts.
        UnityEngine.Object.Destroy(echo);
    }

    [Fact]
    public void Messages_CheckTheSenderAndCapTheCommand()
    {
        Seat(1, "Bob", 200);

        // Neither a state list from a non-host sender naming client 0 nor a command claiming
        // sender 0 may leave the host hogtied.
        Message(Messages.State, 1, w => VoteSnapshot.WriteIds(w, new ulong[] { 0 }));
        Message(Messages.Command, 0, w => w.WriteValueSafe("/forcetie", false));
        Assert.False(HogtieState.IsHogtied(0));

        // The reply quotes 249 characters of the name, so the 307-character command is cut to 256
        // (the 7 characters of "hogtie " plus 249).
        Message(Messages.Command, 1, w => w.WriteValueSafe("hogtie " + new string('x', 300), false));
        Assert.True(Said($"Bob: No player matches '{new string('x', 249)}'."));

        Assert.False(Messages.HasMod(1));
        // The hello marks client 1 as running the mod and logs that its version differs from the
        // host's.
        Assert.Contains("Client 1 (Bob) runs Hogtied 0.0.9, host runs 0.1.0", Printed(() => Message(Messages.Hello, 1, w => w.WriteValueSafe("0.0.9", false))));
        Assert.True(Messages.HasMod(1));
    }

    [Fact]
    public void LocalBlocks_LeaveTheHostTheLeverOnlyUntilTheGameStarts()
    {
        Say(0, "/forcetie");
        Frames(3);
        // The frames and skip let the host's local block take effect before the lever is tried.
        Time.Skip(2.1f);

        Assert.Contains("The lever is pulled to start.", Printed(() => global::Program.Run("use lever")));
        Assert.True(GameNetworkManager.Instance.gameHasStarted);
        // After the start, the same lever use prints the tip and the lever is not pulled to leave.
        var again = Printed(() => global::Program.Run("use lever"));
        Assert.Contains(Tip, again);
        Assert.DoesNotContain("pulled to leave", again);
    }

    [Fact]
    public void VotePopup_TellsTheTargetTheyCannotVoteAndIgnoresTheirF1()
    {
        Seat(1, "Bob", 200);
        Seat(2, "Carol", 300);
        Say(1, "/hogtie alice");
        Frames();
        // The target is shown it cannot vote instead of being offered a ballot.
        Assert.Contains("You can't vote on this one.", string.Join("\n", GUI.Drawn));

        // The key leaves the host with no ballot and sends no refused vote either, so it is
        // ignored rather than rejected.
        Keyboard.current.Press("F1");
        Frames();
        Assert.Null(VoteState.Current.BallotOf(0));
        Assert.False(Said("You can't vote on your own vote."));
    }
}

/// <summary>An RPC in the generated shape whose execute path calls itself again within the same delivery.</summary>
public class Echo : NetworkBehaviour
{
    /// <summary>
    /// Depths in the order the body ran, for the gate facts to compare.
    /// </summary>
    public readonly List<int> Ran = new List<int>();

    [ServerRpc(RequireOwnership = false)]
    public void PingServerRpc(int depth)
    {
        // The body runs only while the handler has set the Execute stage. The nested call below
        // happens inside that stage, so it runs too.
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            return;
        }
        Ran.Add(depth);
        if (depth > 0)
        {
            PingServerRpc(depth - 1);
        }
    }

    /// <summary>
    /// Mirrors the generated handler: it reads the argument, sets Execute around the call and
    /// resets the stage to Send afterwards.
    /// </summary>
    static void __rpc_handler_9001(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int depth);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((Echo)target).PingServerRpc(depth);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    protected override void __initializeRpcs()
    {
        // Registers under 9001, the id the gate fact delivers to.
        __registerRpc(9001u, __rpc_handler_9001, "PingServerRpc");
        base.__initializeRpcs();
    }
}
