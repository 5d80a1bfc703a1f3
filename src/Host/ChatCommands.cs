using System;
using GameNetcodeStuff;
using HarmonyLib;
using Hogtied.Net;
using Hogtied.Shared;
using UnityEngine;

namespace Hogtied.Host;

/// <summary>
/// Chat commands, run on the host. Player chat is caught at
/// HUDManager.AddPlayerChatMessageServerRpc, and a line that is a known '/'
/// command is handled here instead of being shown.
///
///  /hogtie &lt;player&gt;    starts a hogtie vote
///  /untie &lt;player&gt;     starts an untie vote
///  /yes  /no            the caster's vote
///  /forcetie [player] /forceuntie [player]   host only, no vote needed, debug commands only
///  /testvote            host only, test vote, debug commands only
/// </summary>
public static class ChatCommands
{
    public const string Prefix = "[Hogtied] ";

    public static void Install(Harmony harmony)
    {
        // Handle's result says whether the chat line was a known command.
        RpcGate.Block(typeof(HUDManager), "AddPlayerChatMessageServerRpc",
            call => Handle(call.Sender, call.Arg<string>(0)));
    }

    /// <summary>
    /// Runs a '/' command on the host. Returns whether the text was a known
    /// command and therefore consumed. Validation failures are told to the
    /// caster only.
    /// </summary>
    public static bool Handle(ulong sender, string text)
    {
        // On non-hosts every line counts as unknown, so nothing is consumed.
        if (!Players.IsHost || string.IsNullOrEmpty(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        if (!trimmed.StartsWith("/"))
        {
            return false;
        }

        // For example, "/Hogtie  Big Bob " gives command "hogtie" and arg "Big Bob". Only the
        // command word is lower-cased.
        var body = trimmed.Substring(1).Trim();
        var space = body.IndexOf(' ');
        var command = (space < 0 ? body : body.Substring(0, space)).ToLowerInvariant();
        var arg = space < 0 ? "" : body.Substring(space + 1).Trim();
        // When debug commands are off, the debug words match no case and fall through as unknown
        // commands.
        var debugCommands = PluginConfig.DebugCommands.Value;

        Action run = command switch
        {
            "hogtie" => () => StartVote(VoteKind.Hogtie, sender, arg),
            "untie" => () => StartVote(VoteKind.Untie, sender, arg),
            "yes" => () => Cast(sender, true),
            "no" => () => Cast(sender, false),
            "forcetie" when debugCommands => () => Force(sender, arg, true),
            "forceuntie" when debugCommands => () => Force(sender, arg, false),
            "testvote" when debugCommands => () => TestVote(sender),
            _ => null,
        };

        if (run == null)
        {
            return false;
        }

        // A command that throws is logged but still counts as consumed, so the line isn't also
        // shown as chat.
        try
        {
            run();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Command '{trimmed}' from {sender} failed: {e}");
        }
        return true;
    }

    public static void Announce(string text)
    {
        if (!Players.IsHost || HUDManager.Instance == null)
        {
            return;
        }

        HUDManager.Instance.AddTextMessageClientRpc(Prefix + text);
    }

    /// <summary>
    /// Tells a command caster something about their own command: a private
    /// notice for the host and any modded client, otherwise a prefixed
    /// announcement naming them.
    /// </summary>
    public static void Reply(ulong clientId, string text)
    {
        if (!Players.IsHost)
        {
            return;
        }

        // Private replies go only to the host and modded clients. Others get a public line naming
        // them.
        if (clientId == Players.LocalClientId || Messages.HasMod(clientId))
        {
            Messages.SendNotice(clientId, text);
            return;
        }

        Announce($"{Players.NameOf(clientId)}: {text}");
    }

    private static void StartVote(VoteKind kind, ulong sender, string arg)
    {
        var word = kind == VoteKind.Hogtie ? "hogtie" : "untie";
        if (arg.Length == 0)
        {
            Reply(sender, $"Usage: /{word} <name>");
            return;
        }

        if (!NameMatcher.TryMatch(arg, out var target, out var player, out var error))
        {
            Reply(sender, error);
            return;
        }

        var name = player.playerUsername;
        // Only hogtie votes on yourself are refused. An untie vote on yourself is allowed.
        if (kind == VoteKind.Hogtie && target == sender)
        {
            Reply(sender, "You can't start a hogtie vote on yourself.");
            return;
        }
        // Checked before the hogtied state, which isn't meaningful for a player who can't be
        // identified yet.
        if (!HogtieState.HostCanIdentify(target))
        {
            Reply(sender, $"{name} is still joining. Try again in a moment.");
            return;
        }

        var hogtied = HogtieState.HostIsHogtied(target);
        if (kind == VoteKind.Hogtie && hogtied)
        {
            Reply(sender, $"{name} is already hogtied.");
            return;
        }
        if (kind == VoteKind.Untie && !hogtied)
        {
            Reply(sender, $"{name} is not hogtied.");
            return;
        }

        if (!VoteManager.TryStart(kind, sender, target, out var failure))
        {
            Reply(sender, failure);
        }
    }

    private static void Cast(ulong sender, bool yes)
    {
        if (!VoteManager.TryCast(sender, yes, out var failure))
        {
            Reply(sender, failure);
        }
    }

    private static void Force(ulong sender, string arg, bool hogtie)
    {
        var command = hogtie ? "/forcetie" : "/forceuntie";
        // Compared against the host's own client id, so clients can't force anything.
        if (sender != Players.LocalClientId)
        {
            Reply(sender, $"Only the host can use {command}.");
            return;
        }

        // With no argument, the host targets itself.
        var target = Players.LocalClientId;
        var name = Players.NameOf(target);
        if (arg.Length > 0)
        {
            if (!NameMatcher.TryMatch(arg, out target, out var player, out var error))
            {
                Reply(sender, error);
                return;
            }
            name = player.playerUsername;
        }

        // HostSet returns false for a target that can't be identified yet. Nothing is announced
        // then.
        if (!HogtieState.HostSet(target, hogtie))
        {
            Reply(sender, $"{name} is still joining. Try again in a moment.");
            return;
        }

        Announce(hogtie ? $"The host force-hogtied {name}." : $"The host force-untied {name}.");
    }

    private static void TestVote(ulong sender)
    {
        if (sender != Players.LocalClientId)
        {
            Reply(sender, "Only the host can use /testvote.");
            return;
        }

        if (!VoteManager.TryStart(VoteKind.Test, sender, VoteSnapshot.NoTarget, out var failure))
        {
            Reply(sender, failure);
        }
    }
}
