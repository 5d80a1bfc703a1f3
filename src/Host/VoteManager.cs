/*
 * Runs one host-side majority vote at a time, either to hogtie or untie a player, or a test vote
 * that changes nothing. TryStart creates the vote and records the starter's yes, TryCast records
 * ballots, and Tick and OnPlayerLeft re-evaluate for timeouts and departures. Evaluate recounts
 * against the players connected right now and resolves a vote as soon as its outcome is settled;
 * otherwise it broadcasts a snapshot when the tally changed. A failed non-test vote puts its
 * starter under a cooldown, keyed by Steam id or client id, which TryStart checks later. Reset
 * clears both the vote and all cooldowns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Hogtied.Net;
using Hogtied.Shared;
using UnityEngine;

namespace Hogtied.Host
{
  static class VoteManager
  {
    /// <summary>
    /// Shown as the target name of test votes in chat and in snapshots.
    /// </summary>
    public const string TestTargetName = "Test Dummy";

    /// <summary>
    /// Yes, No, Needed and Eligible hold the last counts from Evaluate, which compares them to spot
    /// changes; Ballots maps a client id to true for yes.
    /// </summary>
    private sealed class Vote
    {
      public int Id;
      public VoteKind Kind;
      public ulong Starter;
      /// <summary>
      /// Computed once at start, so a failure charges the cooldown to the key that was valid when
      /// the vote began.
      /// </summary>
      public string StarterCooldownKey;
      public string StarterName;
      public ulong Target;
      public string TargetName;
      /// <summary>
      /// In Time.realtimeSinceStartup seconds, like the cooldown times.
      /// </summary>
      public float EndsAt;
      public VoteStatus Status;
      public int Eligible;
      public int Yes, No, Needed;
      public readonly Dictionary<ulong, bool> Ballots = new Dictionary<ulong, bool>();
    }

    /// <summary>
    /// Grows with each started vote and is never rewound, not even by Reset.
    /// </summary>
    private static int _nextId = 1;
    /// <summary>
    /// A finished vote stays here with Passed or Failed status until the next start or Reset, which
    /// is why IsRunning also checks Status.
    /// </summary>
    private static Vote _vote;

    // Attempt key -> unscaled real time. Failed attempts cannot be spammed.
    private static readonly Dictionary<string, float> _cooldownUntil = new Dictionary<string, float>();

    public static void Install(Harmony harmony) { }

    public static bool IsRunning => _vote != null && _vote.Status == VoteStatus.Running;

    /// <summary>
    /// Null whenever no vote is running, including after one has resolved.
    /// </summary>
    public static VoteSnapshot CurrentSnapshot() => IsRunning ? Snapshot(_vote) : null;

    public static bool TryStart(VoteKind kind, ulong starter, ulong target, out string error)
    {
      error = null;
      if (!Players.IsHost)
      {
        error = "Only the host runs votes.";
        return false;
      }
      if (IsRunning)
      {
        error = "A vote is already running.";
        return false;
      }

      // An expired entry is removed when it is found; an active one refuses the start and reports
      // the seconds left, rounded up.
      string cooldownKey = CooldownKey(starter);
      // Test votes skip the cooldown so the UX can be checked without waiting.
      if (kind != VoteKind.Test && _cooldownUntil.TryGetValue(cooldownKey, out float until))
      {
        float left = until - Time.realtimeSinceStartup;
        if (left > 0f)
        {
          error = $"Your last vote failed. You can start another in {Mathf.CeilToInt(left)}s.";
          return false;
        }
        _cooldownUntil.Remove(cooldownKey);
      }

      _vote = new Vote
      {
        Id = _nextId++,
        Kind = kind,
        Starter = starter,
        StarterCooldownKey = cooldownKey,
        StarterName = Players.NameOf(starter),
        Target = kind == VoteKind.Test ? VoteSnapshot.NoTarget : target,
        TargetName = kind == VoteKind.Test ? TestTargetName : Players.NameOf(target),
        EndsAt = Time.realtimeSinceStartup + PluginConfig.VoteDurationSeconds.Value,
        Status = VoteStatus.Running
      };
      // Starting already counts as yes, unless the starter is the target.
      if (kind != VoteKind.Test && starter != target)
        _vote.Ballots[starter] = true;

      // An untie vote where starter and target are the same reads as a request, and then no
      // automatic yes was recorded, since the target cannot vote.
      string what = kind switch
      {
        VoteKind.Hogtie => $"{_vote.StarterName} wants to hogtie {_vote.TargetName}.",
        VoteKind.Untie => starter == target
          ? $"{_vote.StarterName} asks to be untied."
          : $"{_vote.StarterName} wants to untie {_vote.TargetName}.",
        _ => $"{_vote.StarterName} started a test vote.",
      };
      ChatCommands.Announce($"{what} F1 = yes, F2 = no, or type /yes or /no. {PluginConfig.VoteDurationSeconds.Value}s.");
      Plugin.Log.LogInfo($"Vote {_vote.Id} started: {kind} {_vote.TargetName} by {_vote.StarterName}");
      // Evaluating at once sends the first snapshot and can resolve immediately. For example, with
      // two players hogtying one, there is 1 eligible voter, needed is 1/2+1 = 1, and the
      // starter's yes passes it.
      Evaluate(forceBroadcast: true);
      return true;
    }

    /// <summary>
    /// A later ballot from the same voter replaces the earlier one. In a test vote the target is
    /// VoteSnapshot.NoTarget, so every connected player, starter included, may vote.
    /// </summary>
    public static bool TryCast(ulong voter, bool yes, out string error)
    {
      error = null;
      if (!IsRunning)
      {
        error = "There is no vote running.";
        return false;
      }
      // The target doesn't vote on their own vote.
      if (voter == _vote.Target)
      {
        error = "You can't vote on your own vote.";
        return false;
      }
      // A ballot from someone not connected is refused; ballots from players who leave later are
      // dropped by Evaluate.
      if (!Players.IsConnected(voter))
      {
        error = "You are not in the lobby.";
        return false;
      }

      // Records the ballot and re-evaluates, so a deciding ballot resolves the vote within this
      // call.
      _vote.Ballots[voter] = yes;
      Evaluate(forceBroadcast: true);
      return true;
    }

    // Re-evaluates for timeouts and voters who left, whose ballots go too.
    public static void Tick()
    {
      if (IsRunning)
        Evaluate(forceBroadcast: false);
    }

    public static void OnPlayerLeft(ulong clientId)
    {
      // The id is not used; Evaluate recomputes everything from the current connection list.
      if (IsRunning)
        Evaluate(forceBroadcast: false);
    }

    public static void Reset()
    {
      // Nothing is broadcast, so clients keep whatever snapshot they last received.
      _vote = null;
      _cooldownUntil.Clear();
    }

    // A vote is resolved as soon as its outcome is certain, so nobody waits out a timer they can't change.
    private static void Evaluate(bool forceBroadcast)
    {
      Vote vote = _vote;
      if (vote == null || vote.Status != VoteStatus.Running)
        return;

      List<ulong> connected = Players.ConnectedClientIds();
      // The player the vote is about doesn't vote on it.
      List<ulong> eligibleVoters = connected.Where(id => id != vote.Target).ToList();

      // Keys are copied with ToList because removing entries while enumerating the dictionary
      // itself would throw.
      foreach (ulong voter in vote.Ballots.Keys.ToList())
      {
        if (!eligibleVoters.Contains(voter))
          vote.Ballots.Remove(voter);
      }

      int yes = vote.Ballots.Count(b => b.Value);
      int no = vote.Ballots.Count(b => !b.Value);
      // Integer division: 6 eligible needs 4, 5 eligible needs 3.
      int needed = eligibleVoters.Count / 2 + 1;

      // The stored counts are updated after this comparison, so a broadcast without forceBroadcast
      // happens only when a number actually moved.
      bool changed = yes != vote.Yes || no != vote.No || needed != vote.Needed || eligibleVoters.Count != vote.Eligible;
      vote.Yes = yes;
      vote.No = no;
      vote.Needed = needed;
      vote.Eligible = eligibleVoters.Count;

      bool timedOut = Time.realtimeSinceStartup >= vote.EndsAt;
      // The target already left, so there is nothing to apply.
      if (vote.Kind != VoteKind.Test && !connected.Contains(vote.Target))
      {
        Resolve(vote, passed: false, reason: $"{vote.TargetName} left the lobby.", applyCooldown: false);
        return;
      }
      // Test votes never resolve early; they run until the timer and then pass on a majority of
      // the ballots cast.
      if (vote.Kind == VoteKind.Test)
      {
        if (timedOut)
          Resolve(vote, yes >= needed);
        else if (changed || forceBroadcast)
          Broadcast(vote);
        return;
      }

      // eligibleVoters.Count - no is the most yes votes still reachable. With 5 eligible, needed
      // is 3, so 3 no leaves at most 2 and the vote fails at once.
      if (yes >= needed)
        Resolve(vote, passed: true);
      else if (eligibleVoters.Count - no < needed || timedOut)
        Resolve(vote, passed: false, reason: timedOut ? "Time ran out." : null);
      else if (changed || forceBroadcast)
        Broadcast(vote);
    }

    private static void Resolve(Vote vote, bool passed, string reason = null, bool applyCooldown = true)
    {
      // Status is set before ApplyResult, and the finally block still broadcasts the final state
      // if ApplyResult throws.
      vote.Status = passed ? VoteStatus.Passed : VoteStatus.Failed;
      try
      {
        ApplyResult(vote, passed, reason, applyCooldown);
      }
      finally
      {
        Broadcast(vote);
      }
    }

    private static void ApplyResult(Vote vote, bool passed, string reason, bool applyCooldown)
    {
      string tally = $"Yes {vote.Yes}, No {vote.No}, needed {vote.Needed} of {vote.Eligible}.";
      string what;
      if (passed)
      {
        // Test votes change nothing: they are for checking the vote UI and chat reaction safely.
        switch (vote.Kind)
        {
          case VoteKind.Hogtie:
            HogtieState.HostSet(vote.Target, true);
            what = $"Vote passed: {vote.TargetName} is hogtied.";
            break;

          case VoteKind.Untie:
            HogtieState.HostSet(vote.Target, false);
            what = $"Vote passed: {vote.TargetName} is untied.";
            break;

          default:
            what = "Test vote passed.";
            break;
        }
      }
      else
      {
        switch (vote.Kind)
        {
          case VoteKind.Hogtie:
            what = $"Vote failed: {vote.TargetName} stays free.";
            break;

          case VoteKind.Untie:
            what = $"Vote failed: {vote.TargetName} stays hogtied.";
            break;

          default:
            what = "Test vote failed.";
            break;
        }

        // A target leaving the lobby is not the starter's fault, so no cooldown then.
        if (vote.Kind != VoteKind.Test && applyCooldown)
        {
          // A configured value of zero or below sets no cooldown.
          int cooldown = PluginConfig.FailedVoteCooldownSeconds.Value;
          if (cooldown > 0)
            _cooldownUntil[vote.StarterCooldownKey] = Time.realtimeSinceStartup + cooldown;
        }
      }

      // The reason, when present, goes between the outcome and the tally.
      ChatCommands.Announce(reason == null ? $"{what} {tally}" : $"{what} {reason} {tally}");
      Plugin.Log.LogInfo($"Vote {vote.Id} {vote.Status}: {tally} {reason}");
    }

    private static void Broadcast(Vote vote) => Messages.BroadcastVote(Snapshot(vote));

    /// <summary>
    /// SecondsLeft is clamped at zero and is zero once the vote has resolved; voter ids are sorted
    /// so every snapshot lists them in the same order.
    /// </summary>
    private static VoteSnapshot Snapshot(Vote vote)
    {
      return new VoteSnapshot
      {
        Id = vote.Id,
        Kind = vote.Kind,
        StarterClientId = vote.Starter,
        StarterName = vote.StarterName,
        TargetClientId = vote.Target,
        TargetName = vote.TargetName,
        SecondsLeft = vote.Status == VoteStatus.Running ? Mathf.Max(0f, vote.EndsAt - Time.realtimeSinceStartup) : 0f,
        Yes = vote.Yes,
        No = vote.No,
        Needed = vote.Needed,
        Status = vote.Status,
        YesVoters = vote.Ballots.Where(b => b.Value).Select(b => b.Key).OrderBy(id => id).ToArray(),
        NoVoters = vote.Ballots.Where(b => !b.Value).Select(b => b.Key).OrderBy(id => id).ToArray()
      };
    }

    private static string CooldownKey(ulong clientId)
    {
      // The Steam key needs Steam enabled, a known player whose values were sent and a nonzero
      // Steam id; any missing piece falls back to the client id.
      PlayerControllerB player = Players.ByClientId(clientId);
      // Steam is the stable account. In no-Steam testing the lobby connection id is the best available key.
      return GameNetworkManager.Instance != null
        && !GameNetworkManager.Instance.disableSteam
        && player != null
        && player.sentPlayerValues
        && player.playerSteamId != 0UL
        ? $"steam:{player.playerSteamId}"
        : $"client:{clientId}";
    }
  }
}
