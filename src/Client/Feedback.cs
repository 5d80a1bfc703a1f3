using UnityEngine;

namespace Hogtied.Client
{
  // Every blocked action routes through here, so the reason shows on screen instead of a silent dud.
  static class Feedback
  {
    /// <summary>
    /// Seconds of real time between tips.
    /// </summary>
    private const float Cooldown = 2f;

    private static float _nextTipTime;

    /// <summary>
    /// With no HUD nothing is shown and the cooldown isn't started, so the next attempt can still
    /// show a tip.
    /// </summary>
    public static void Deny()
    {
      HUDManager hud = HUDManager.Instance;
      // Spamming a blocked key thirty times a second must not become thirty on-screen tips.
      if (hud == null || Time.realtimeSinceStartup < _nextTipTime)
        return;
      _nextTipTime = Time.realtimeSinceStartup + Cooldown;
      hud.DisplayTip("Hogtied", "You can't do that while hogtied.");
    }
  }
}
