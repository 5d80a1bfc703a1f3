/*
 * Each test checks one feature of the Hogtied plugin by running host and client game processes
 * through Played and reading their chat, console and log lines. Game.Debug as the host config
 * turns on /forcetie, /forceuntie and /testvote. A client learns the host's state on its own
 * schedule, so tests either Expect a later line or use Poll to repeat a command until its output
 * shows the state. "wait N" lets N seconds of game time pass at once, which is how vote timers,
 * tip limits and the hello warning get reached.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Plugin.Tests;

/// <summary>One test a job, each in stand-in game processes started as a player starts them.</summary>
public class JobTests : Played
{
    /// <summary>
    /// The tip a hogtied player sees when the plugin blocks one of their own actions on their
    /// machine.
    /// </summary>
    private const string Tip = "tip: Hogtied: You can't do that while hogtied.";

    // Repeats a line until what it prints matches, for state that arrives from the host in its own time.
    private static string Poll(Game game, string line, string expected)
    {
        // Up to 50 tries. Each Do waits for a frame barrier, so every try gives the host's updates
        // at least one more frame to arrive. The printed output of the first matching try is
        // returned.
        for (var i = 0; i < 50; i++)
        {
            var printed = game.Do(line);
            if (printed.Contains(expected))
            {
                return printed;
            }
        }
        throw new Xunit.Sdk.XunitException($"'{line}' never printed '{expected}':\n{game.All()}");
    }

    [Fact]
    public void Load_WritesTheConfigClampsAnEditedValueAndInstallsEveryModule()
    {
        // The edited 1000 must come back as 300 in the rewritten file, and keys missing from the
        // file must be written with the defaults 60 and false.
        var game = Start(Game.FreePort(), "[Voting]\nVoteDurationSeconds = 1000\n");

        var log = game.All();
        Assert.Contains("[Info   : Hogtied] Hogtied 0.1.0 loaded", log);
        Assert.DoesNotContain("failed to install", log);
        Assert.DoesNotContain("gate not installed", log);
        Assert.DoesNotContain("not found", log);
        var config = File.ReadAllText(Path.Combine(game.Folder, "BepInEx", "config", "hogtied.cfg"));
        Assert.Contains("VoteDurationSeconds = 300", config);
        Assert.Contains("FailedVoteCooldownSeconds = 60", config);
        Assert.Contains("# Acceptable value range: From 0 to 3600", config);
        Assert.Contains("DebugCommands = false", config);
    }

    [Fact]
    public void HogtieVote_PassesWithAMajorityOfTheOthers()
    {
        // The name is given as the quoted prefix "car", which must resolve to Carol. Carol is the
        // target, so only Alice and Bob vote: the starter's own yes plus Alice's yes make the 2 of
        // 2 needed.
        var (alice, bob, carol) = Three(Lobby(null, "Alice 1", "Bob 2", "Carol 3"));

        bob.Send("say /hogtie \"car\"");
        foreach (var game in new[] { alice, bob, carol })
        {
            // The announcement reaches every player, the target included.
            game.Expect(@"\[Hogtied\] Bob wants to hogtie Carol\. F1 = yes, F2 = no, or type /yes or /no\. 30s\.");
        }
        alice.Send("say /yes");
        carol.Expect(@"Vote passed: Carol is hogtied\. Yes 2, No 0, needed 2 of 2\.");
    }

    [Fact]
    public void UntieVote_LetsTheHogtiedAskAndRefusesOneWhoIsFree()
    {
        var games = Lobby(Game.Debug, "Alice 1", "Bob 2");
        var (alice, bob) = (games[0], games[1]);

        alice.Send("say /forcetie bob");
        bob.Expect("The host force-hogtied Bob");
        // /untie for a player who is free is refused; a hogtied player may ask to untie
        // themselves. With only two in the lobby, Alice's yes is the 1 of 1 needed.
        bob.Send("say /untie alice");
        bob.Expect(@"^chat: \[Hogtied\] Alice is not hogtied\.");
        bob.Send("say /untie bob");
        bob.Expect("Bob asks to be untied");
        alice.Send("say /yes");
        bob.Expect(@"Vote passed: Bob is untied\. Yes 1, No 0, needed 1 of 1\.");
    }

    [Fact]
    public void Ballots_FailEarlyOutOfReachAndStartTheStartersCooldown()
    {
        var (alice, bob, carol) = Three(Lobby(null, "Alice 1", "Bob 2", "Carol 3"));

        alice.Send("say /no");
        alice.Expect(@"\[Hogtied\] There is no vote running\.");
        alice.Send("say /hogtie bob");
        alice.Expect("Vote 1 started");
        // Bob is the target and may not vote. Carol's no leaves Alice's yes alone against the 2
        // needed out of Alice and Carol, so the vote fails at once instead of waiting for its
        // timer.
        bob.Send("say /yes");
        bob.Expect(@"\[Hogtied\] You can't vote on your own vote\.");
        carol.Send("say /no");
        alice.Expect(@"Vote failed: Bob stays free\. Yes 1, No 1, needed 2 of 2\.");
        alice.Send("say /hogtie bob");
        // The cooldown belongs to Alice, who started the failed vote.
        alice.Expect(@"\[Hogtied\] Your last vote failed\. You can start another in \d+s\.");
    }

    [Fact]
    public void DebugCommands_AreTheHostsAlone()
    {
        var games = Lobby(Game.Debug, "Alice 1", "Bob 2");
        var (alice, bob) = (games[0], games[1]);

        bob.Send("say /forcetie alice");
        bob.Expect(@"Only the host can use /forcetie\.");
        // /forcetie without a name ties the host, Alice herself.
        alice.Send("say /forcetie");
        bob.Expect(@"The host force-hogtied Alice\.");
        alice.Send("say /testvote");
        bob.Expect("Alice started a test vote");
        alice.Send("say /yes");
        bob.Send("say /yes");
        // Even with both yes votes in, the test vote does not pass early. It ends only when its 30
        // seconds run out, which "wait 31" brings about.
        Poll(bob, "look", "popup: Yes 2, no 0, needed 2");
        Assert.DoesNotContain("Test vote passed", alice.Do("wait 0"));
        alice.Send("wait 31");
        bob.Expect(@"Test vote passed\. Yes 2, No 0, needed 2 of 2\.");
    }

    [Fact]
    public void Handshake_TheHostAnswersHelloAndWarnsOnceAboutASilentClient()
    {
        // Dave runs without the plugin, so he never sends the hello the host waits for.
        var games = Lobby(null, "Alice 1", "Bob 2", "Dave 4 --vanilla");
        var (alice, bob) = (games[0], games[1]);

        // The terminal sends commands only once the host has answered the hello.
        bob.Do("use terminal");
        Poll(bob, "type no", "terminal: Sent \"no\" to the host");
        bob.Saw("chat: [Hogtied] There is no vote running.");

        alice.Send("wait 21");
        alice.Expect(@"Client 2 \(Dave\) has not sent Hogtied\.Hello after 20s");
        // Another 21 seconds and a barrier frame pass, yet the whole log must hold the
        // silent-client warning exactly once.
        alice.Do("wait 21");
        alice.Do("wait 0");
        Assert.Single(alice.All().Split('\n'), l => l.Contains("has not sent Hogtied.Hello"));
    }

    [Fact]
    public void HogtieList_FollowsThePlayerBackWhenTheyRejoinWithTheSameAccount()
    {
        // Carol rejoins with the same number 3 and comes back as client 2 instead of 1, yet she is
        // still hogtied; "wait 2.1" lets the tip's two-second limit lapse so the blocked lights
        // show the tip again.
        var games = Lobby(Game.Debug, "Alice 1", "Carol 3");
        var (alice, carol) = (games[0], games[1]);

        alice.Send("say /forcetie carol");
        carol.Expect("force-hogtied Carol");
        Assert.Contains(Tip, carol.Do("use lights"));
        carol.Send("leave");
        alice.Expect("Client 1 left the lobby");
        carol.Send("join Carol 3");
        alice.Expect(@"Hello from client 2 \(Carol\)");
        carol.Send("wait 2.1");
        Poll(carol, "use lights", Tip);
    }

    [Fact]
    public void VoteSync_ClientsSeeEveryChangeAndTheEnd()
    {
        var games = Lobby(Game.Debug, "Alice 1", "Bob 2");
        var (alice, bob) = (games[0], games[1]);

        alice.Send("say /testvote");
        // Each popup change on the host, the start, Alice's yes and the timed-out failure, must
        // reach Bob's popup, which Poll reads with "look".
        Poll(bob, "look", "popup: Yes 0, no 0, needed 2");
        alice.Send("say /yes");
        Poll(bob, "look", "popup: Yes 1, no 0, needed 2");
        alice.Send("wait 31");
        bob.Expect("Test vote failed");
        Poll(bob, "look", "popup: Failed: yes 1, no 0");
    }

    [Fact]
    public void Replies_ArePrivateForThePluginAndPublicOtherwise()
    {
        var games = Lobby(null, "Alice 1", "Bob 2", "Dave 4 --vanilla");
        var (alice, bob, dave) = (games[0], games[1], games[2]);

        // Bob has the plugin, so his reply is private and the whole chat line is only the usage
        // text. Dave has none, so his reply is said to everyone with his name in front, and the
        // private form appears in no log.
        bob.Send("say /hogtie");
        bob.Expect(@"^chat: \[Hogtied\] Usage: /hogtie <name>$");
        dave.Send("say /hogtie");
        foreach (var game in games)
        {
            game.Expect(@"^chat: \[Hogtied\] Dave: Usage: /hogtie <name>$");
        }
        Assert.DoesNotContain("[Hogtied] Usage", alice.All() + dave.All());

        bob.Do("use terminal");
        // Typing at Bob's terminal sends "forcetie" to the host, which answers that the terminal
        // command is unknown.
        Poll(bob, "type forcetie", "terminal: Sent");
        bob.Saw("[Hogtied] Unknown command 'forcetie'.");
    }

    [Fact]
    public void HostRefusals_TurnAwayAHogtiedPlayersActions()
    {
        // Dave runs without the plugin, so nothing stops his actions locally. The host refuses
        // each server RPC and logs it, while Dave still prints his own local result.
        var games = Lobby(Game.Debug, "Alice 1", "Dave 4 --vanilla");
        var (alice, dave) = (games[0], games[1]);
        alice.Send("say /forcetie dave");
        dave.Expect("force-hogtied Dave");

        dave.Send("use lights");
        alice.Expect("Refused ShipLights.SetShipLightsServerRpc from hogtied Dave");
        dave.Expect("The ship's lights are on.");
        dave.Expect("The light switch is flipped on.");
        dave.Send("use terminal");
        dave.Expect("You are kicked off the terminal.");
        dave.Send("use bell");
        alice.Expect("Refused AnimatedObjectTrigger.UpdateAnimTriggerServerRpc");
        dave.Send("noise");
        alice.Expect(@"\[Debug  : Hogtied\] Refused DepositItemsDesk.SetTimesHeardNoiseServerRpc");
        alice.Expect(@"\[Debug  : Hogtied\] Refused DepositItemsDesk.SetPatienceServerRpc");
        // Building and placing the cupboard is not refused: it ends up at (0, 0, 10). Storing it
        // is refused.
        dave.Send("build");
        dave.Send("place");
        dave.Expect(@"The cupboard stands at \(0\.0, 0\.0, 10\.0\)\.");
        dave.Send("build");
        dave.Send("store");
        alice.Expect("Refused ShipBuildModeManager.StoreObjectServerRpc");
        // The shovel grab is turned away but the bottle may be picked up, so only some items are
        // refused.
        dave.Send("grab shovel");
        dave.Expect("Your grab of the shovel failed.");
        dave.Send("grab bottle");
        dave.Expect("Dave picks up the bottle.");
        dave.Send("use lever");
        alice.Expect("Refused StartOfRound.StartGameServerRpc");
        dave.Expect("The lever springs back");
        // The lever is refused, so the ship never lands on the moon.
        Assert.DoesNotContain("lands on the moon", alice.Do("wait 0"));
    }

    [Fact]
    public void NewlyHogtied_PlayerWithoutThePluginDropsAndLeavesTheTerminal()
    {
        var games = Lobby(Game.Debug, "Alice 1", "Dave 4 --vanilla");
        var (alice, dave) = (games[0], games[1]);
        // Dave holds the shovel and is at the terminal before he is tied. Because he lacks the
        // plugin, the host has to make him drop his items and kick him off the terminal.
        dave.Send("grab shovel");
        dave.Expect("Dave picks up the shovel.");
        dave.Send("use terminal");
        alice.Expect("The terminal is in use.");

        alice.Send("say /forcetie dave");
        alice.Expect(@"Forcing Dave \(1\) to drop held items");
        alice.Expect(@"Kicking Dave \(1\) off the terminal");
        dave.Expect("Dave drops the shovel.");
        dave.Expect("You are kicked off the terminal.");
    }

    [Fact]
    public void LocalBlocks_StopTheHogtiedPlayersOwnActionsWithATipEveryTwoSeconds()
    {
        var games = Lobby(Game.Debug, "Alice 1", "Bob 2");
        var (alice, bob) = (games[0], games[1]);
        alice.Send("say /forcetie bob");
        bob.Expect("force-hogtied Bob");

        // The first blocked action shows the tip. The bell blocked within the next two seconds
        // shows none, because the tip appears at most once every two seconds. The bottle grab is
        // allowed, and the later blocked actions show the tip again after each "wait 2.1". Alice
        // never hears the bell ring.
        Assert.Contains(Tip, bob.Do("use lights"));
        var bell = bob.Do("use bell");
        Assert.DoesNotContain(Tip, bell);
        bob.Send("wait 2.1");
        bob.Send("grab bottle");
        bob.Expect("Bob picks up the bottle.");
        Assert.Contains(Tip, bob.Do("activate"));
        bob.Send("wait 2.1");
        Assert.Contains(Tip, bob.Do("use lever"));
        Assert.DoesNotContain("rings", alice.Do("wait 0"));
    }

    [Fact]
    public void BecomingHogtied_TakesThePlayerOffTheTerminalAndOutOfBuildModeAndDropsWhatTheyHold()
    {
        // A one-player lobby: Alice is the host and ties herself, so her terminal, shovel and
        // build mode are all undone on her own machine.
        var alice = Lobby(Game.Debug, "Alice 1")[0];
        alice.Do("grab shovel");
        alice.Do("use terminal");

        alice.Send("say /forcetie");
        alice.Expect("You leave the terminal.");
        alice.Expect("Alice drops the shovel.");
        alice.Send("say /forceuntie");
        alice.Expect("force-untied");
        // Build mode can only be opened once Alice is untied; tying her again must close it.
        Assert.Contains("Build mode: moving the cupboard.", alice.Do("build"));
        alice.Send("say /forcetie");
        alice.Expect("Build mode closed.");
    }

    [Fact]
    public void TerminalCommands_GoToAHostWithThePluginAndSayWhenThereIsNone()
    {
        var (alice, bob, carol) = Three(Lobby(null, "Alice 1", "Bob 2", "Carol 3"));
        alice.Send("say /hogtie carol");
        alice.Expect("Vote 1 started");
        bob.Do("use terminal");
        // "moons" is not a plugin command, so the game's own terminal answers it. "YES" in
        // capitals is still sent to the host, and with Alice's starter yes the vote passes 2 of 2.
        Assert.Contains("[moons] is not a command", bob.Do("type moons"));
        Poll(bob, "type YES", "terminal: Sent \"YES\" to the host");
        carol.Expect(@"Vote passed: Carol is hogtied\. Yes 2, No 0, needed 2 of 2\.");

        // A second lobby on a new port: Vic hosts without the plugin and Dan joins with it. Dan's
        // terminal says the host has not answered until more than 10 seconds pass, then that the
        // host has no plugin, and nothing is ever sent to Vic.
        var port = Game.FreePort();
        var vic = Start(port, null, "--vanilla");
        vic.Do("host Vic");
        var dan = Start(port);
        dan.Send("join Dan 5");
        dan.Expect("Sent hello to host");
        dan.Do("use terminal");
        Assert.Contains("The host has not answered yet", dan.Do("type hogtie vic"));
        dan.Send("wait 11");
        Assert.Contains("The host does not run Hogtied", dan.Do("type hogtie vic"));
        Assert.DoesNotContain("Hogtied.Command", vic.Do("wait 0"));
    }

    [Fact]
    public void VotePopup_ShowsTheVoteTakesF1AndShowsTheResultForAFewSeconds()
    {
        var alice = Lobby(Game.Debug, "Alice 1")[0];
        alice.Send("say /testvote");
        alice.Expect("Alice started a test vote");

        var running = alice.Do("look");
        Assert.Contains("popup: Test vote", running);
        Assert.Contains("popup: Started by Alice", running);
        Assert.Contains("popup: Yes 0, no 0, needed 1", running);
        // Either 30 or 29, depending on how much real time passed before "look" ran.
        Assert.Matches("popup: (30|29)s left", running);
        alice.Send("press F1");
        Assert.Contains("popup: You voted yes.", alice.Do("look"));
        alice.Send("wait 31");
        alice.Expect("Test vote passed");
        Assert.Contains("popup: Passed: yes 1, no 0", alice.Do("look"));
        // The result stays on the popup for a few seconds; after six more, no popup line is drawn
        // at all.
        alice.Send("wait 6");
        Assert.DoesNotContain("popup:", alice.Do("look"));
    }

    [Fact]
    public void Sessions_ANewLobbyStartsWithNobodyHogtiedAndNoVote()
    {
        var alice = Lobby(Game.Debug, "Alice 1")[0];
        alice.Send("say /forcetie");
        alice.Send("say /testvote");
        alice.Expect("Alice started a test vote");

        // Leaving and hosting again starts a new session, which must not carry over the hogtie or
        // the running test vote.
        alice.Send("leave");
        alice.Expect("You left the lobby.");
        alice.Send("host Alice 1");
        alice.Expect("Alice is in the lobby");
        alice.Send("wait 2.1");
        var lights = alice.Do("use lights");
        Assert.Contains("The ship's lights are off.", lights);
        Assert.DoesNotContain("popup:", alice.Do("look"));
    }

    /// <summary>
    /// Splits the first three games of a lobby into a tuple for deconstruction.
    /// </summary>
    private static (Game, Game, Game) Three(Game[] games) => (games[0], games[1], games[2]);
}
