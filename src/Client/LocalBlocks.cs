/*
 * Stops the local player, while hogtied and alive, from using held items, picking up non-scrap
 * items, working the start lever, terminal, ship lights and bell, and entering build mode or
 * storing furniture. It does this with Harmony prefixes that return false to skip the game's own
 * method. Most prefixes first repeat that method's own early-out checks, so Feedback.Deny shows
 * its tip only when the action would really have happened. Install registers every prefix and
 * subscribes to HogtieState.LocalBecameHogtied. When that event fires, a coroutine quits the
 * terminal, cancels build mode and drops all held items, giving a running grab or throw a short
 * time to finish first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Hogtied.Host;
using Hogtied.Shared;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Hogtied.Client
{
  // Prefixes that block the hogtied local player's own actions; other players are untouched.
  static class LocalBlocks
  {
    /// <summary>
    /// IsBell compares this name against the bell trigger's own transform and each of its
    /// ancestors.
    /// </summary>
    private const string BellRootName = "BellDinger";
    /// <summary>
    /// Seconds ReleaseEverything waits for a grab or throw animation to end before it drops items
    /// anyway.
    /// </summary>
    private const float GrabWaitTimeout = 3f;

    /// <summary>
    /// Maps an item's runtime type to whether that type overrides ItemInteractLeftRight(bool);
    /// OverridesLeftRight fills it lazily and nothing clears it.
    /// </summary>
    private static readonly Dictionary<Type, bool> _overridesLeftRight = new Dictionary<Type, bool>();

    /// <summary>
    /// Each patch is found by method name, so a name missing from the game type is logged by Prefix
    /// and skipped while the other patches still apply; a second call would patch and subscribe
    /// again.
    /// </summary>
    public static void Install(Harmony harmony)
    {
      Type player = typeof(PlayerControllerB);
      Prefix(harmony, player, "ActivateItem_performed", nameof(ActivateItemPrefix));
      Prefix(harmony, player, "ActivateItem_canceled", nameof(ActivateItemCanceledPrefix));
      // The secondary, tertiary and QE-interact inputs share one prefix, but its tip check mirrors
      // only the secondary-use path.
      Prefix(harmony, player, "ItemSecondaryUse_performed", nameof(ItemQEPrefix));
      Prefix(harmony, player, "ItemTertiaryUse_performed", nameof(ItemQEPrefix));
      Prefix(harmony, player, "QEItemInteract_performed", nameof(ItemQEPrefix));
      Prefix(harmony, player, "BeginGrabObject", nameof(BeginGrabObjectPrefix));

      Prefix(harmony, typeof(InteractTrigger), "Interact", nameof(InteractPrefix));
      Prefix(harmony, typeof(StartMatchLever), "LeverAnimation", nameof(LeverAnimationPrefix));
      Prefix(harmony, typeof(StartMatchLever), "PullLever", nameof(PullLeverPrefix));
      Prefix(harmony, typeof(StartMatchLever), "BeginHoldingInteractOnLever", nameof(BeginHoldingLeverPrefix));
      Prefix(harmony, typeof(Terminal), "BeginUsingTerminal", nameof(BeginUsingTerminalPrefix));
      Prefix(harmony, typeof(ShipLights), "ToggleShipLights", nameof(ToggleShipLightsPrefix));
      Prefix(harmony, typeof(ShipBuildModeManager), "EnterBuildMode", nameof(EnterBuildModePrefix));
      Prefix(harmony, typeof(ShipBuildModeManager), "StoreObjectLocalClient", nameof(StoreObjectPrefix));

      HogtieState.LocalBecameHogtied += OnLocalBecameHogtied;
    }

    /// <summary>
    /// Looks up the target with AccessTools.Method and attaches the named static LocalBlocks method
    /// as a prefix; a missing target or a Harmony exception is logged and swallowed, so one failure
    /// never aborts Install.
    /// </summary>
    private static void Prefix(Harmony harmony, Type type, string method, string patch)
    {
      try
      {
        System.Reflection.MethodInfo target = AccessTools.Method(type, method);
        if (target == null)
        {
          Plugin.Log.LogError($"LocalBlocks: {type.Name}.{method} not found");
          return;
        }
        harmony.Patch(target, prefix: new HarmonyMethod(typeof(LocalBlocks), patch));
      }
      catch (Exception e)
      {
        Plugin.Log.LogError($"LocalBlocks: patching {type.Name}.{method} failed: {e}");
      }
    }

    /// <summary>
    /// Holds only for the local player's own controller while hogtied and alive; prefixes given
    /// another player's instance, or a dead local player, let the original run.
    /// </summary>
    private static bool IsRestricted(PlayerControllerB player)
        => HogtieState.IsLocalHogtied && Players.IsLocal(player) && !player.isPlayerDead;

    // The host keeps the lever until the game has started; everyone else is blocked.
    private static bool IsLeverBlocked()
        => HogtieState.IsLocalHogtied &&
           (!Players.IsHost || GameNetworkManager.Instance == null || GameNetworkManager.Instance.gameHasStarted);

    /// <summary>
    /// The original also runs when it would bail out by itself (special menu open or CanUseItem
    /// false), so the tip appears only for a use that was actually prevented.
    /// </summary>
    private static bool ActivateItemPrefix(PlayerControllerB __instance)
    {
      if (!IsRestricted(__instance) || __instance.inSpecialMenu || !__instance.CanUseItem())
        return true;
      Feedback.Deny();
      return false;
    }

    private static bool ActivateItemCanceledPrefix(PlayerControllerB __instance)
    {
      // Skips the release of the use button only when restricted and holding something, matching
      // the swallowed press; with empty hands the original runs.
      return !IsRestricted(__instance) || __instance.currentlyHeldObjectServer == null;
    }

    private static bool ItemQEPrefix(PlayerControllerB __instance, InputAction.CallbackContext context)
    {
      // While restricted the input is always swallowed; WouldUseItemQE only decides whether the
      // tip is shown, so pressing with nothing usable stays silent.
      if (!IsRestricted(__instance))
        return true;
      if (WouldUseItemQE(__instance, context))
        Feedback.Deny();
      return false;
    }

    // Mirrors the checks of ItemSecondaryUse_performed, so only a use that would have happened shows the tip.
    private static bool WouldUseItemQE(PlayerControllerB p, InputAction.CallbackContext context)
    {
      // For example, switching slots 0.1 s ago gives timeSinceSwitchingSlots 0.1, below 0.2, so
      // the input is still swallowed but no tip appears.
      return p.equippedUsableItemQE &&
             p.isPlayerControlled &&
             context.performed &&
             !p.isGrabbingObjectAnimation &&
             !p.isTypingChat &&
             !p.inTerminalMenu &&
             !p.inSpecialInteractAnimation &&
             !p.throwingObject &&
             p.timeSinceSwitchingSlots >= 0.2f &&
             p.currentlyHeldObjectServer != null &&
             OverridesLeftRight(p.currentlyHeldObjectServer) &&
             HasBatteryIfNeeded(p.currentlyHeldObjectServer);
    }

    // The reflection lookup is cached per type; assumes ItemInteractLeftRight is fixed for a type.
    private static bool OverridesLeftRight(GrabbableObject item)
    {
      Type type = item.GetType();
      if (!_overridesLeftRight.TryGetValue(type, out bool overrides))
      {
        // Finds the public instance ItemInteractLeftRight taking one bool on the runtime type,
        // including inherited declarations.
        var method = type.GetMethod(
          "ItemInteractLeftRight",
          System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
          null,
          new[] { typeof(bool) },
          null);
        // GetMethod returns the most derived override, so DeclaringType is GrabbableObject exactly
        // when no subclass overrides it; only an overriding item counts as Q/E-usable.
        overrides = method != null && method.DeclaringType != typeof(GrabbableObject);
        _overridesLeftRight[type] = overrides;
      }
      return overrides;
    }

    /// <summary>
    /// Items without properties, or that need no battery, pass; battery items need an inserted
    /// battery that is not empty.
    /// </summary>
    private static bool HasBatteryIfNeeded(GrabbableObject item)
        => item.itemProperties == null || !item.itemProperties.requiresBattery || (item.insertedBattery != null && !item.insertedBattery.empty);

    // Scrap can still be picked up; other items are blocked.
    private static bool BeginGrabObjectPrefix(PlayerControllerB __instance)
    {
      // Without a gameplay camera no aim ray can be cast, so the original handles the grab
      // unchanged.
      if (!IsRestricted(__instance) || __instance.gameplayCamera == null)
        return true;

      Transform camera = __instance.gameplayCamera.transform;
      // Repeats the original's aim ray over grabDistance on interactableObjectsMask; a miss, a hit
      // on layer 8, or a collider without the PhysicsProp tag means there is no item grab to
      // block, so the original runs.
      if (!Physics.Raycast(
            new Ray(camera.position, camera.forward),
            out RaycastHit hit,
            __instance.grabDistance,
            __instance.interactableObjectsMask) ||
          hit.collider.gameObject.layer == 8 ||
          !hit.collider.CompareTag("PhysicsProp"))
        return true;

      GrabbableObject item = hit.collider.transform.gameObject.GetComponent<GrabbableObject>();
      // A missing GrabbableObject or missing properties, and any scrap, fall through to the
      // original; only non-scrap items are blocked below.
      if (item == null || item.itemProperties == null || item.itemProperties.isScrap)
        return true;

      // The grab is skipped either way; WouldGrab only decides whether the tip appears.
      if (WouldGrab(__instance, camera, hit, item))
        Feedback.Deny();
      return false;
    }

    // Copies the early-outs in BeginGrabObject.
    private static bool WouldGrab(PlayerControllerB p, Transform camera, RaycastHit hit, GrabbableObject item)
    {
      // Each false return matches a case where the original grab would stop by itself. Here it is
      // a two-handed carry, sinking past 0.73, or something on the masked layer between the camera
      // and the item.
      if (p.twoHanded || p.sinkingValue > 0.73f || Physics.Linecast(
            camera.position,
            hit.collider.transform.position + p.transform.up * 0.16f,
            1073741824,
            QueryTriggerInteraction.Ignore))
        return false;

      // Before the game starts, only items flagged canBeGrabbedBeforeGameStart may be grabbed,
      // unless StartOfRound has a test room.
      if (GameNetworkManager.Instance != null &&
          !GameNetworkManager.Instance.gameHasStarted &&
          !item.itemProperties.canBeGrabbedBeforeGameStart &&
          StartOfRound.Instance != null &&
          StartOfRound.Instance.testRoom == null)
        return false;

      if (p.inSpecialInteractAnimation || item.isHeld || item.isPocketed)
        return false;

      // An item whose NetworkObject is missing or not spawned counts as not grabbable, so there is
      // no tip.
      var networkObject = item.NetworkObject;
      if (networkObject == null || !networkObject.IsSpawned)
        return false;

      // FirstEmptyItemSlot returns -1 when no slot fits the item, which also means no tip.
      return item.grabbable && p.FirstEmptyItemSlot(item) != -1;
    }

    private static bool InteractPrefix(InteractTrigger __instance, Transform playerTransform)
    {
      // Untied players and a null transform pass straight through, before any component lookup.
      if (!HogtieState.IsLocalHogtied || playerTransform == null)
        return true;
      // The interacting transform may belong to another player; IsRestricted then lets the
      // interaction run.
      PlayerControllerB player = playerTransform.GetComponent<PlayerControllerB>();
      if (!IsRestricted(player))
        return true;

      // Only the lever, terminal, lights and bell are blocked.
      if (!IsBlockedTrigger(__instance))
        return true;
      // The lever follows the host rule of IsLeverBlocked.
      if (IsLeverTrigger(__instance) && !IsLeverBlocked())
        return true;

      // The interaction is skipped either way; WouldInteract only decides whether the tip is
      // shown.
      if (WouldInteract(__instance, player))
        Feedback.Deny();
      return false;
    }

    // The early-outs of InteractTrigger.Interact only.
    private static bool WouldInteract(InteractTrigger t, PlayerControllerB p)
    {
      // The checks run in the same order as the original: spent one-shot trigger or firing
      // cutscene, then trigger state, then player animation, then cooldown, then ladder.
      if ((t.triggerOnce && t.hasTriggered) ||
          (StartOfRound.Instance != null && StartOfRound.Instance.firingPlayersCutsceneRunning))
        return false;
      if (!t.interactable || t.isPlayingSpecialAnimation || t.usingLadder)
        return false;
      if (p.inSpecialInteractAnimation && !p.isClimbingLadder && !t.allowUseWhileInAnimation)
        return false;
      if (t.interactCooldown && t.currentCooldownValue >= 0f)
        return false;
      // A ladder trigger does nothing while the player is in the hangar ship room, so it gives no
      // tip there.
      return !t.isLadder || !p.isInHangarShipRoom;
    }

    /// <summary>
    /// Both the normal and the early interact events are searched, since a blocked call may be
    /// wired to either.
    /// </summary>
    private static bool IsBlockedTrigger(InteractTrigger trigger)
        => CallsBlocked(trigger.onInteract) || CallsBlocked(trigger.onInteractEarly);

    private static bool IsLeverTrigger(InteractTrigger trigger)
        => CallsLever(trigger.onInteract) || CallsLever(trigger.onInteractEarly);

    /// <summary>
    /// Any persistent listener whose target is a StartMatchLever counts, whatever method it calls;
    /// only inspector-wired listeners are visible to GetPersistent calls.
    /// </summary>
    private static bool CallsLever(UnityEventBase evt)
    {
      if (evt == null)
        return false;
      for (int i = 0; i < evt.GetPersistentEventCount(); i++)
      {
        if (evt.GetPersistentTarget(i) is StartMatchLever)
          return true;
      }
      return false;
    }

    // By component and method rather than GameObject name.
    private static bool CallsBlocked(UnityEventBase evt)
    {
      if (evt == null)
        return false;
      // Only persistent listeners are inspected, each as a target and method-name pair.
      for (int i = 0; i < evt.GetPersistentEventCount(); i++)
      {
        UnityEngine.Object target = evt.GetPersistentTarget(i);
        string method = evt.GetPersistentMethodName(i);
        // A target of a matching type with a different method breaks out of the switch and the
        // loop moves on to the next listener.
        switch (target)
        {
          case StartMatchLever _:
            if (method == nameof(StartMatchLever.LeverAnimation) || method == nameof(StartMatchLever.PullLever))
              return true;
            break;

          case Terminal _:
            if (method == nameof(Terminal.BeginUsingTerminal))
              return true;
            break;

          case ShipLights _:
            if (method == nameof(ShipLights.ToggleShipLights))
              return true;
            break;

          case AnimatedObjectTrigger aot:
            // Other AnimatedObjectTrigger animations stay usable; only one that IsBell places
            // under the bell root is blocked.
            if (method == nameof(AnimatedObjectTrigger.TriggerAnimation) && IsBell(aot))
              return true;
            break;
        }
      }
      return false;
    }

    // The bell is recognised by the name of an object above its trigger.
    private static bool IsBell(AnimatedObjectTrigger aot)
    {
      if (aot == null)
        return false;
      Transform t = aot.transform;
      // Walks from the trigger up through every parent to the scene root, so the bell root may sit
      // at any depth above it.
      while (t != null)
      {
        if (t.name == BellRootName)
          return true;
        t = t.parent;
      }
      return false;
    }

    // Remembers whether the animation was allowed, so PullLever only follows an allowed animation.
    private static bool LeverAnimationPrefix()
    {
      // The flag is overwritten on every call. For example, a hogtied non-host gets false here,
      // sees the tip and loses the animation, and the following PullLever is then skipped too.
      _leverAnimationRanUntied = !IsLeverBlocked();
      if (_leverAnimationRanUntied)
        return true;
      Feedback.Deny();
      return false;
    }

    /// <summary>
    /// Written by LeverAnimationPrefix and consumed by PullLeverPrefix, which resets it after each
    /// read.
    /// </summary>
    private static bool _leverAnimationRanUntied;

    private static bool PullLeverPrefix()
    {
      // Untied players always pull. A hogtied player pulls only right after an allowed animation,
      // such as the host before the game starts, and the reset below lets one animation permit
      // only one pull.
      bool runs = !HogtieState.IsLocalHogtied || _leverAnimationRanUntied;
      _leverAnimationRanUntied = false;
      return runs;
    }

    /// <summary>
    /// Uses the same host rule but shows no tip; LeverAnimationPrefix handles the feedback.
    /// </summary>
    private static bool BeginHoldingLeverPrefix()
        => !IsLeverBlocked();

    private static bool BeginUsingTerminalPrefix(Terminal __instance)
    {
      // Checks only the hogtie flag, not IsRestricted, so the terminal is refused whenever the
      // local player is hogtied.
      if (!HogtieState.IsLocalHogtied)
        return true;

      Feedback.Deny();
      // The trigger's special animation has already started; stop it next frame so the player isn't stuck.
      InteractTrigger trigger = __instance.terminalTrigger;
      // The coroutine runs on StartOfRound.Instance because a static class has no MonoBehaviour to
      // run one.
      if (trigger != null && StartOfRound.Instance != null)
        StartOfRound.Instance.StartCoroutine(StopSpecialAnimationNextFrame(trigger));
      return false;
    }

    private static IEnumerator StopSpecialAnimationNextFrame(InteractTrigger trigger)
    {
      yield return null;
      // Unity's null check covers a trigger destroyed during the one-frame wait.
      if (trigger != null)
        trigger.StopSpecialAnimation();
    }

    private static bool ToggleShipLightsPrefix()
    {
      // Like the terminal, this is blocked on the hogtie flag alone, with no player check.
      if (!HogtieState.IsLocalHogtied)
        return true;
      Feedback.Deny();
      return false;
    }

    private static bool EnterBuildModePrefix(ShipBuildModeManager __instance, InputAction.CallbackContext context)
    {
      // The manager instance is not a player, so the local controller is fetched here.
      PlayerControllerB player = Players.Local;
      // Only a performed press by a restricted local player who is not typing is intercepted;
      // anything else reaches the original.
      if (!context.performed || !IsRestricted(player) || player.isTypingChat)
        return true;

      // InBuildMode is read before CancelBuildMode so that closing an open build mode still counts
      // as a blocked action for the tip.
      bool wasBuilding = __instance.InBuildMode;
      // An open build mode is closed and counts as a blocked action.
      __instance.CancelBuildMode(true);

      if (wasBuilding || WouldEnterBuildMode(__instance, player))
        Feedback.Deny();
      return false;
    }

    // Mirrors the checks of EnterBuildMode.
    private static bool WouldEnterBuildMode(ShipBuildModeManager manager, PlayerControllerB local)
    {
      // PlayerMeetsConditionsToBuild reads the manager's player.
      manager.player = local;
      if (!manager.PlayerMeetsConditionsToBuild(false) || local.gameplayCamera == null)
        return false;

      Transform camera = local.gameplayCamera.transform;
      // Tries a 4-unit ray along the view first, then a 5-unit ray straight down from 5 units
      // above the camera; for a camera at height 2 that second ray covers heights 7 down to 2.
      bool hit = Physics.Raycast(
          camera.position,
          camera.forward,
          out RaycastHit hitInfo,
          4f,
          manager.placeableShipObjectsMask,
          QueryTriggerInteraction.Ignore) ||
        Physics.Raycast(
          camera.position + Vector3.up * 5f,
          Vector3.down,
          out hitInfo,
          5f,
          manager.placeableShipObjectsMask,
          QueryTriggerInteraction.Ignore);

      // A hit must be tagged PlaceableObject and carry PlaceableShipObject, and more than one
      // second must have passed since the last placement.
      return hit &&
             hitInfo.collider.gameObject.CompareTag("PlaceableObject") &&
             hitInfo.collider.gameObject.GetComponent<PlaceableShipObject>() != null &&
             manager.timeSincePlacingObject > 1f;
    }

    // Storing furniture is blocked, and an open build mode is closed.
    private static bool StoreObjectPrefix(ShipBuildModeManager __instance)
    {
      // Storing is always skipped for a restricted player; the tip appears only if build mode was
      // open, and build mode is cancelled either way.
      if (!IsRestricted(Players.Local))
        return true;
      if (__instance.InBuildMode)
        Feedback.Deny();
      __instance.CancelBuildMode(true);
      return false;
    }

    // Once hogtied, leave the terminal and build mode and drop everything held.
    private static void OnLocalBecameHogtied()
    {
      StartOfRound round = StartOfRound.Instance;
      if (round == null)
        return;
      // Bumping the token makes any earlier ReleaseEverything coroutine see a mismatch and stop,
      // so only the newest one acts.
      round.StartCoroutine(ReleaseEverything(++_dropToken));
    }

    // A newer hogtie supersedes an in-flight release.
    private static int _dropToken;

    private static IEnumerator ReleaseEverything(int token)
    {
      // After a one-frame wait the coroutine stops if a newer hogtie superseded it or the player
      // was untied in the meantime.
      yield return null;
      if (token != _dropToken || !HogtieState.IsLocalHogtied)
        yield break;

      Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
      PlayerControllerB player = Players.Local;
      // The terminal is quit only while in use by the local player's own terminal menu; another
      // frame passes before build mode is cancelled.
      if (terminal != null && terminal.terminalInUse && player != null && player.inTerminalMenu)
      {
        terminal.QuitTerminal(true);
        yield return null;
      }
      if (ShipBuildModeManager.Instance != null)
        ShipBuildModeManager.Instance.CancelBuildMode(true);

      // Let a grab or throw finish before dropping, but don't wait longer than the timeout.
      float giveUpWaitingAt = Time.realtimeSinceStartup + GrabWaitTimeout;
      // Polls once per frame until it drops, the player dies, a newer token arrives or the player
      // is untied.
      while (token == _dropToken && HogtieState.IsLocalHogtied)
      {
        PlayerControllerB body = Players.Local;
        if (body != null && body.isPlayerDead)
          yield break;

        bool grabbing = body != null && (body.isGrabbingObjectAnimation || body.throwingObject);
        // For example, with a grab animation still running, the loop waits; three seconds after
        // the wait began it drops regardless, provided the player is controlled.
        if (body != null && body.isPlayerControlled &&
            (!grabbing || Time.realtimeSinceStartup >= giveUpWaitingAt))
        {
          if (HasItems(body))
          {
            // Drops at the current body, hand and eye positions and syncs the drop to the other
            // players.
            body.DropAllHeldItemsAndSync(
              body.transform.position,
              body.localItemHolder.position,
              body.localItemHolder.eulerAngles,
              body.playerEye.position,
              body.playerEye.eulerAngles);
          }
          // The coroutine ends after this single attempt, even when there was nothing to drop.
          yield break;
        }
        yield return null;
      }
    }

    private static bool HasItems(PlayerControllerB player)
    {
      // An item counts whether it is held, in the item-only slot or in any normal slot.
      if (player.isHoldingObject || player.ItemOnlySlot != null)
        return true;
      foreach (GrabbableObject item in player.ItemSlots)
      {
        if (item != null)
          return true;
      }
      return false;
    }
  }
}
