using GameNetcodeStuff;
using HarmonyLib;
using Hogtied.Net;
using Hogtied.Shared;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Hogtied.Client
{
  // Shows the running vote on screen, and lets F1 and F2 cast the local player's ballot.
  sealed class VotePopup : MonoBehaviour
  {
    /// <summary>
    /// Seconds of real time the result of a finished vote stays on screen.
    /// </summary>
    private const float ResultSeconds = 5f;

    private static VotePopup _instance;
    private static float _resultUntil;

    /// <summary>
    /// Idempotent. As with HostTicker, the object is hidden and survives scene loads.
    /// </summary>
    public static void Install(Harmony harmony)
    {
      if (_instance != null)
        return;
      var go = new GameObject("HogtiedVotePopup");
      go.hideFlags = HideFlags.HideAndDontSave;
      DontDestroyOnLoad(go);
      _instance = go.AddComponent<VotePopup>();
      VoteState.Updated += OnVoteUpdated;
    }

    // A vote that has just ended keeps its result on screen for a few seconds.
    private static void OnVoteUpdated()
    {
      VoteSnapshot last = VoteState.Last;
      if (last != null && !last.IsRunning)
        _resultUntil = Time.realtimeSinceStartup + ResultSeconds;
    }

    private void Update()
    {
      VoteSnapshot vote = VoteState.Current;
      Keyboard keyboard = Keyboard.current;
      if (vote == null || keyboard == null || !vote.CanVote(Players.LocalClientId) || IsTyping())
        return;
      if (keyboard.f1Key.wasPressedThisFrame)
        Messages.SendCommand("/yes");
      else if (keyboard.f2Key.wasPressedThisFrame)
        Messages.SendCommand("/no");
    }

    // Keys typed into chat or at the terminal are text, not ballots.
    private static bool IsTyping()
    {
      PlayerControllerB local = Players.Local;
      return local == null || local.isTypingChat || local.inTerminalMenu;
    }

    private void OnGUI()
    {
      string text;
      if (VoteState.Current != null)
        text = Describe(VoteState.Current);
      else if (VoteState.Last != null && Time.realtimeSinceStartup < _resultUntil)
        text = $"{Title(VoteState.Last)}\n{(VoteState.Last.Status == VoteStatus.Passed ? "Passed" : "Failed")}: yes {VoteState.Last.Yes}, no {VoteState.Last.No}";
      else
        return;
      GUI.Box(new Rect(Screen.width - 340, 20, 320, 110), text);
    }

    private static string Describe(VoteSnapshot vote)
    {
      ulong me = Players.LocalClientId;
      bool? ballot = vote.BallotOf(me);
      string mine = !vote.CanVote(me) ? "You can't vote on this one."
        : ballot == null ? "F1 = yes, F2 = no"
        : ballot.Value ? "You voted yes." : "You voted no.";
      return $"{Title(vote)}\nStarted by {vote.StarterName}\n" +
             $"Yes {vote.Yes}, no {vote.No}, needed {vote.Needed}\n" +
             $"{Mathf.CeilToInt(VoteState.SecondsLeft)}s left\n{mine}";
    }

    private static string Title(VoteSnapshot vote) => vote.Kind switch
    {
      VoteKind.Hogtie => $"Hogtie {vote.TargetName}?",
      VoteKind.Untie => $"Untie {vote.TargetName}?",
      _ => "Test vote",
    };
  }
}
