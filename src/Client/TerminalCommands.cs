using System;
using HarmonyLib;
using Hogtied.Net;

namespace Hogtied.Client
{
  // The vote commands typed at the ship's terminal, without a slash, go to the host as chat commands.
  static class TerminalCommands
  {
    /// <summary>
    /// The command words of ChatCommands. Any other first word is left to the game's own parser.
    /// </summary>
    private static readonly string[] Words = { "hogtie", "untie", "yes", "no", "forcetie", "forceuntie", "testvote" };

    public static void Install(Harmony harmony)
    {
      harmony.Patch(AccessTools.Method(typeof(Terminal), "ParsePlayerSentence"),
        prefix: new HarmonyMethod(typeof(TerminalCommands), nameof(ParsePlayerSentencePrefix)));
    }

    /// <summary>
    /// Reads the line the player just typed. A vote command replaces the game's parse with a node
    /// that says what became of it; the host's own answer comes in chat.
    /// </summary>
    private static bool ParsePlayerSentencePrefix(Terminal __instance, ref TerminalNode __result)
    {
      string text = __instance.screenText.text;
      string typed = text.Substring(Math.Max(0, text.Length - __instance.textAdded)).Trim();
      string word = typed.Split(' ')[0].ToLowerInvariant();
      if (Array.IndexOf(Words, word) < 0)
        return true;

      string reply;
      if (Messages.HostHasMod)
      {
        Messages.SendCommand(typed);
        reply = $"Sent \"{typed}\" to the host. The answer comes in chat.";
      }
      // Nothing is sent while the host may still answer the hello, or once it is clear it never will.
      else if (Messages.AwaitingHostReply)
        reply = "The host has not answered yet. Try again in a moment.";
      else
        reply = "The host does not run Hogtied, so there is no voting in this lobby.";

      __result = new TerminalNode { displayText = reply, clearPreviousText = true };
      return false;
    }
  }
}
