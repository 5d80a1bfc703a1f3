// Part of the stand-in game: the ship the plugin patches and gates, built in the same order in
// every game so that the network objects' ids match.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

static class Ship
{
    public static GameObject Root;
    public static Terminal Terminal;
    public static StartMatchLever Lever;
    public static InteractTrigger LeverTrigger;
    public static InteractTrigger LightSwitch;
    public static InteractTrigger Bell;
    public static DepositItemsDesk Desk;
    public static PlaceableShipObject Furniture;
    public static GrabbableObject Shovel;
    public static GrabbableObject Bottle;

    public static void Build()
    {
        Root = new GameObject("Ship");

        var round = Networked<StartOfRound>(Make("StartOfRound"));
        round.allPlayerScripts = new PlayerControllerB[4];
        for (var i = 0; i < round.allPlayerScripts.Length; i++)
        {
            var player = Networked<PlayerControllerB>(Make("Player" + i));
            player.gameplayCamera = Make("Camera", player.transform).AddComponent<Camera>();
            player.localItemHolder = Make("ItemHolder", player.transform).transform;
            player.playerEye = Make("Eye", player.transform).transform;
            round.allPlayerScripts[i] = player;
        }

        Networked<HUDManager>(Make("HUDManager"));

        Terminal = Networked<Terminal>(Make("Terminal"));
        Terminal.placeableObject = Terminal.gameObject.AddComponent<PlaceableShipObject>();
        Terminal.terminalTrigger = Networked<InteractTrigger>(Make("TerminalTrigger", Terminal.transform));
        Terminal.terminalTrigger.specialCharacterAnimation = true;
        // Unity's UnityEvent has no AddPersistentListener method at run time: persistent listeners
        // are set up through the editor's UnityEventTools, and code at run time uses AddListener
        // with a delegate.
        Terminal.terminalTrigger.onInteract.AddPersistentListener(Terminal, nameof(global::Terminal.BeginUsingTerminal));

        Lever = Networked<StartMatchLever>(Make("StartGameLever"));
        LeverTrigger = Networked<InteractTrigger>(Make("LeverTrigger", Lever.transform));
        LeverTrigger.onInteract.AddPersistentListener(Lever, nameof(StartMatchLever.LeverAnimation));
        LeverTrigger.onInteract.AddPersistentListener(Lever, nameof(StartMatchLever.PullLever));

        var lights = Networked<ShipLights>(Make("ShipLights"));
        LightSwitch = Networked<InteractTrigger>(Make("light switch"));
        var flip = LightSwitch.gameObject.AddComponent<AnimatedObjectTrigger>();
        flip.isBool = true;
        flip.boolValue = true;
        LightSwitch.onInteract.AddPersistentListener(lights, nameof(ShipLights.ToggleShipLights));
        LightSwitch.onInteract.AddPersistentListener(flip, nameof(AnimatedObjectTrigger.TriggerAnimation));

        Bell = Networked<InteractTrigger>(Make("bell", Make("BellDinger").transform));
        var ring = Bell.gameObject.AddComponent<AnimatedObjectTrigger>();
        Bell.onInteract.AddPersistentListener(ring, nameof(AnimatedObjectTrigger.TriggerAnimation));

        Desk = Networked<DepositItemsDesk>(Make("DepositItemsDesk"));

        Networked<ShipBuildModeManager>(Make("ShipBuildModeManager"));
        var cupboard = Make("cupboard", null, new Vector3(0f, 0f, 10f));
        cupboard.layer = 26;
        cupboard.tag = "PlaceableObject";
        Furniture = Networked<PlaceableShipObject>(cupboard);
        Furniture.placeObjectCollider = cupboard.AddComponent<Collider>();
        Furniture.mainMesh = cupboard.transform;
        round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "cupboard" });

        Shovel = Item<Shovel>("shovel", new Vector3(5f, 1f, 0f), false);
        Bottle = Item<GrabbableObject>("bottle", new Vector3(8f, 1f, 0f), true);
    }

    public static void Destroy()
    {
        if (Root != null)
        {
            Object.Destroy(Root);
        }
        Root = null;
    }

    private static GameObject Make(string name, Transform parent = null, Vector3 position = default)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent ?? Root.transform);
        go.transform.position = position;
        return go;
    }

    private static T Networked<T>(GameObject go) where T : Component
    {
        go.AddComponent<NetworkObject>();
        return go.AddComponent<T>();
    }

    private static T Item<T>(string name, Vector3 position, bool scrap) where T : GrabbableObject
    {
        var go = Make(name, null, position);
        go.layer = 6;
        go.tag = "PhysicsProp";
        var item = Networked<T>(go);
        go.AddComponent<Collider>();
        item.itemProperties = new Item { itemName = name, isScrap = scrap };
        return item;
    }
}
