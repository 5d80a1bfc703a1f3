// Stand-in for the game's own classes on the ship: the round and its roster, the HUD, the terminal,
// the lever, the lights, the bell's and the switch's animated triggers, build mode and the deposit
// desk. Members are those the plugin calls and those the stand-in game needs to run the ship; each
// RPC has the shape Netcode's code generator gives a game class, and its execute path prints its
// effect. Written from the plugin's calls, not from the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace TMPro
{
    /// <summary>
    /// TextMeshPro's TMP_InputField is a UI component with events and caret handling, while this
    /// stub keeps only a text string.
    /// </summary>
    public class TMP_InputField
    {
        public string text = "";
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public bool disableSteam;
    public bool gameHasStarted;

    private void Awake()
    {
        Instance = this;
    }
}

public class UnlockableItem
{
    public string unlockableName = "";
    public bool inStorage;
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    /// <summary>Netcode client id to index in allPlayerScripts.</summary>
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public UnlockablesList unlockablesList = new UnlockablesList();
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool beganLoadingNewLevel;
    public bool firingPlayersCutsceneRunning;
    public GameObject testRoom;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        Console.WriteLine("The ship is gone: the session has ended.");
    }

    /// <summary>On the host: seats the player in a free slot, with the name and account they joined with.</summary>
    public void OnClientConnect(ulong clientId)
    {
        var slot = Enumerable.Range(0, allPlayerScripts.Length).FirstOrDefault(i => !ClientPlayerList.ContainsValue(i), -1);
        if (slot < 0)
        {
            Console.WriteLine($"Client {clientId} found no free slot.");
            return;
        }
        // Netcode for GameObjects keeps no table of connection data for each client: a joiner's
        // payload reaches the server only through the connection approval callback. Here the host
        // reads it after the client has connected.
        var data = Encoding.UTF8.GetString(NetworkManager.Singleton.ClientConnectionData[clientId]).Split('\n');
        var player = allPlayerScripts[slot];
        player.playerUsername = data[0];
        player.playerSteamId = data.Length > 1 && ulong.TryParse(data[1], out var account) ? account : 0UL;
        player.sentPlayerValues = true;
        ClientPlayerList[clientId] = slot;
        Console.WriteLine($"{player.playerUsername} is in the lobby (client {clientId}).");
        SyncPlayers();
    }

    /// <summary>On the host: empties the player's slot.</summary>
    public void OnClientDisconnect(ulong clientId)
    {
        if (ClientPlayerList.Remove(clientId, out var slot))
        {
            Console.WriteLine($"Client {clientId} left the lobby.");
            allPlayerScripts[slot].DropAllHeldItemsAndSyncNonexact();
            SyncPlayers();
        }
    }

    private void SyncPlayers()
    {
        var roster = string.Join("\n", ClientPlayerList.Select(p => $"{p.Key} {p.Value} {allPlayerScripts[p.Value].playerSteamId} {allPlayerScripts[p.Value].playerUsername}"));
        SyncPlayersClientRpc(roster, GameNetworkManager.Instance.disableSteam);
    }

    [ClientRpc]
    public void SyncPlayersClientRpc(string roster, bool disableSteam)
    {
        // Netcode's generated code returns early when the NetworkManager is absent or not
        // listening. It sends a ClientRpc only from the server or host, and a ServerRpc only from
        // a client or host. The RPCs in this stub make no such checks and send whatever the
        // caller's role.
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendClientRpc(1101u, w =>
            {
                // Netcode's generated code writes a bool before a string parameter to mark whether
                // it is null, then writes the string. This stub writes the string alone, and its
                // handler reads it back the same way.
                w.WriteValueSafe(roster);
                w.WriteValueSafe(disableSteam);
            });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        GameNetworkManager.Instance.disableSteam = disableSteam;
        // The host has seated or removed the player already, so only the clients print the change.
        var before = ClientPlayerList.Keys.ToList();
        ClientPlayerList.Clear();
        foreach (var line in roster.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split(' ', 4);
            var slot = int.Parse(parts[1]);
            ClientPlayerList[ulong.Parse(parts[0])] = slot;
            allPlayerScripts[slot].playerSteamId = ulong.Parse(parts[2]);
            allPlayerScripts[slot].playerUsername = parts[3];
            allPlayerScripts[slot].sentPlayerValues = true;
        }
        for (var slot = 0; slot < allPlayerScripts.Length; slot++)
        {
            if (!ClientPlayerList.ContainsValue(slot))
            {
                allPlayerScripts[slot].playerUsername = "";
                allPlayerScripts[slot].playerSteamId = 0UL;
                allPlayerScripts[slot].sentPlayerValues = false;
            }
        }
        foreach (var id in ClientPlayerList.Keys.Except(before))
        {
            Console.WriteLine($"{allPlayerScripts[ClientPlayerList[id]].playerUsername} is in the lobby (client {id}).");
        }
        foreach (var id in before.Except(ClientPlayerList.Keys))
        {
            Console.WriteLine($"Client {id} left the lobby.");
        }

        // The local player becomes ready once their slot is known.
        var local = NetworkManager.Singleton.LocalClientId;
        if (GameNetworkManager.Instance.localPlayerController == null && ClientPlayerList.TryGetValue(local, out var mine))
        {
            GameNetworkManager.Instance.localPlayerController = allPlayerScripts[mine];
            allPlayerScripts[mine].ConnectClientToPlayerObject();
        }
    }

    /// <summary>
    /// Netcode's generated handlers return at once when the target's NetworkManager is absent or
    /// not listening, but the handlers in this stub always invoke the method.
    /// </summary>
    static void __rpc_handler_1101(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out string roster);
        reader.ReadValueSafe(out bool disableSteam);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartOfRound)target).SyncPlayersClientRpc(roster, disableSteam);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ServerRpc(RequireOwnership = false)]
    public void StartGameServerRpc()
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendServerRpc(1102u, w => { });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        if (inShipPhase)
        {
            StartGameClientRpc();
        }
    }

    static void __rpc_handler_1102(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartOfRound)target).StartGameServerRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ClientRpc]
    public void StartGameClientRpc()
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendClientRpc(1103u, w => { });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        inShipPhase = false;
        shipHasLanded = true;
        GameNetworkManager.Instance.gameHasStarted = true;
        Console.WriteLine("The ship leaves orbit and lands on the moon.");
    }

    static void __rpc_handler_1103(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartOfRound)target).StartGameClientRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ServerRpc(RequireOwnership = false)]
    public void EndGameServerRpc()
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendServerRpc(1104u, w => { });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        if (shipHasLanded)
        {
            EndGameClientRpc();
        }
    }

    static void __rpc_handler_1104(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartOfRound)target).EndGameServerRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ClientRpc]
    public void EndGameClientRpc()
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendClientRpc(1105u, w => { });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        inShipPhase = true;
        shipHasLanded = false;
        GameNetworkManager.Instance.gameHasStarted = false;
        FindObjectOfType<StartMatchLever>().leverHasBeenPulled = false;
        Console.WriteLine("The ship leaves the moon and is back in orbit.");
    }

    static void __rpc_handler_1105(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartOfRound)target).EndGameClientRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    protected override void __initializeRpcs()
    {
        // Netcode gives each RPC an id hashed from its method's signature. Here the ids are fixed
        // numbers, one block of them for each class, registered by the same code in every game.
        __registerRpc(1101u, __rpc_handler_1101, "SyncPlayersClientRpc");
        __registerRpc(1102u, __rpc_handler_1102, "StartGameServerRpc");
        __registerRpc(1103u, __rpc_handler_1103, "StartGameClientRpc");
        __registerRpc(1104u, __rpc_handler_1104, "EndGameServerRpc");
        __registerRpc(1105u, __rpc_handler_1105, "EndGameClientRpc");
        base.__initializeRpcs();
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public readonly List<string> ChatLines = new List<string>();
    public string LastTip = "";

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>The local player presses Enter in the chat box.</summary>
    public void SubmitChat(string chatMessage)
    {
        AddPlayerChatMessageServerRpc(chatMessage, GameNetworkManager.Instance.localPlayerController.Slot);
    }

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "")
    {
        var line = nameOfUserWhoTyped == "" ? chatMessage : $"<{nameOfUserWhoTyped}> {chatMessage}";
        ChatLines.Add(line);
        Console.WriteLine($"chat: {line}");
    }

    public void DisplayTip(string headerText, string bodyText)
    {
        LastTip = $"{headerText}: {bodyText}";
        Console.WriteLine($"tip: {LastTip}");
    }

    [ServerRpc(RequireOwnership = false)]
    public void AddPlayerChatMessageServerRpc(string chatMessage, int playerId)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendServerRpc(1201u, w =>
            {
                w.WriteValueSafe(chatMessage);
                w.WriteValueSafe(playerId);
            });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        AddPlayerChatMessageClientRpc(chatMessage, playerId);
    }

    static void __rpc_handler_1201(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out string chatMessage);
        reader.ReadValueSafe(out int playerId);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((HUDManager)target).AddPlayerChatMessageServerRpc(chatMessage, playerId);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ClientRpc]
    public void AddPlayerChatMessageClientRpc(string chatMessage, int playerId)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendClientRpc(1202u, w =>
            {
                w.WriteValueSafe(chatMessage);
                w.WriteValueSafe(playerId);
            });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        AddChatMessage(chatMessage, StartOfRound.Instance.allPlayerScripts[playerId].playerUsername);
    }

    static void __rpc_handler_1202(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out string chatMessage);
        reader.ReadValueSafe(out int playerId);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((HUDManager)target).AddPlayerChatMessageClientRpc(chatMessage, playerId);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ClientRpc]
    public void AddTextMessageClientRpc(string chatMessage)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendClientRpc(1203u, w => w.WriteValueSafe(chatMessage));
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        AddChatMessage(chatMessage);
    }

    static void __rpc_handler_1203(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out string chatMessage);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((HUDManager)target).AddTextMessageClientRpc(chatMessage);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(1201u, __rpc_handler_1201, "AddPlayerChatMessageServerRpc");
        __registerRpc(1202u, __rpc_handler_1202, "AddPlayerChatMessageClientRpc");
        __registerRpc(1203u, __rpc_handler_1203, "AddTextMessageClientRpc");
        base.__initializeRpcs();
    }
}

public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

public class InteractTrigger : NetworkBehaviour
{
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();
    /// <summary>Using it holds the player in an animation until they stop, as the terminal does.</summary>
    public bool specialCharacterAnimation;
    public bool isPlayingSpecialAnimation;
    public bool triggerOnce;
    public bool hasTriggered;
    public bool interactable = true;
    public bool usingLadder;
    public bool isLadder;
    public bool allowUseWhileInAnimation;
    public bool interactCooldown;
    public float currentCooldownValue;

    public void Interact(Transform playerTransform)
    {
        var player = playerTransform.GetComponent<PlayerControllerB>();
        if ((triggerOnce && hasTriggered) || !interactable || isPlayingSpecialAnimation
            || (player.inSpecialInteractAnimation && !allowUseWhileInAnimation))
        {
            return;
        }
        hasTriggered = true;
        if (specialCharacterAnimation)
        {
            SetUsedBy(player, true);
            SetUsedByPlayerServerRpc(player.Slot, true);
        }
        onInteractEarly.Invoke(player);
        onInteract.Invoke(player);
    }

    public void StopSpecialAnimation()
    {
        var player = GameNetworkManager.Instance.localPlayerController;
        if (!isPlayingSpecialAnimation || player.currentTriggerInAnimationWith != this)
        {
            return;
        }
        SetUsedBy(player, false);
        SetUsedByPlayerServerRpc(player.Slot, false);
    }

    private void SetUsedBy(PlayerControllerB player, bool inUse)
    {
        isPlayingSpecialAnimation = inUse;
        player.inSpecialInteractAnimation = inUse;
        player.currentTriggerInAnimationWith = inUse ? this : null;
    }

    [ServerRpc(RequireOwnership = false)]
    public void SetUsedByPlayerServerRpc(int playerNum, bool inUse)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendServerRpc(1301u, w =>
            {
                w.WriteValueSafe(playerNum);
                w.WriteValueSafe(inUse);
            });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        SetUsedByPlayerClientRpc(playerNum, inUse);
    }

    static void __rpc_handler_1301(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int playerNum);
        reader.ReadValueSafe(out bool inUse);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((InteractTrigger)target).SetUsedByPlayerServerRpc(playerNum, inUse);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ClientRpc]
    public void SetUsedByPlayerClientRpc(int playerNum, bool inUse)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendClientRpc(1302u, w =>
            {
                w.WriteValueSafe(playerNum);
                w.WriteValueSafe(inUse);
            });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        SetUsedBy(StartOfRound.Instance.allPlayerScripts[playerNum], inUse);
    }

    static void __rpc_handler_1302(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int playerNum);
        reader.ReadValueSafe(out bool inUse);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((InteractTrigger)target).SetUsedByPlayerClientRpc(playerNum, inUse);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(1301u, __rpc_handler_1301, "SetUsedByPlayerServerRpc");
        __registerRpc(1302u, __rpc_handler_1302, "SetUsedByPlayerClientRpc");
        base.__initializeRpcs();
    }
}

public class TerminalNode
{
    public string displayText = "";
    public bool clearPreviousText;
}

public class Terminal : NetworkBehaviour
{
    public InteractTrigger terminalTrigger;
    public PlaceableShipObject placeableObject;
    public bool terminalInUse;
    public TMPro.TMP_InputField screenText = new TMPro.TMP_InputField();
    /// <summary>How many characters at the end of screenText the player has typed.</summary>
    public int textAdded;
    public TerminalNode currentNode;

    public void BeginUsingTerminal()
    {
        terminalInUse = true;
        GameNetworkManager.Instance.localPlayerController.inTerminalMenu = true;
        screenText.text = "";
        Console.WriteLine("You are at the terminal.");
        SetTerminalInUseServerRpc(true);
    }

    public void QuitTerminal(bool syncTerminalInUse = true)
    {
        terminalInUse = false;
        GameNetworkManager.Instance.localPlayerController.inTerminalMenu = false;
        terminalTrigger.StopSpecialAnimation();
        Console.WriteLine("You leave the terminal.");
        if (syncTerminalInUse)
        {
            SetTerminalInUseServerRpc(false);
        }
    }

    /// <summary>The player presses Enter after typing.</summary>
    public void OnSubmit()
    {
        LoadNewNode(ParsePlayerSentence());
        textAdded = 0;
    }

    public TerminalNode ParsePlayerSentence()
    {
        // Every sentence here yields the same unknown-command node, whereas the game's terminal
        // matches the typed words against its keywords.
        var typed = screenText.text.Substring(screenText.text.Length - textAdded).Trim();
        return new TerminalNode { displayText = $"[{typed}] is not a command this terminal knows.", clearPreviousText = true };
    }

    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        screenText.text = node.clearPreviousText ? node.displayText : screenText.text + node.displayText;
        Console.WriteLine($"terminal: {node.displayText}");
    }

    [ServerRpc(RequireOwnership = false)]
    public void SetTerminalInUseServerRpc(bool inUse)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendServerRpc(1501u, w => w.WriteValueSafe(inUse));
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        placeableObject.inUse = inUse;
        Console.WriteLine(inUse ? "The terminal is in use." : "The terminal is free.");
    }

    static void __rpc_handler_1501(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool inUse);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((Terminal)target).SetTerminalInUseServerRpc(inUse);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    /// <summary>Whoever is at the terminal is sent away from it.</summary>
    [ClientRpc]
    public void KickOffTerminalClientRpc()
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendClientRpc(1502u, w => { });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        if (terminalInUse)
        {
            Console.WriteLine("You are kicked off the terminal.");
            QuitTerminal(true);
        }
    }

    static void __rpc_handler_1502(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((Terminal)target).KickOffTerminalClientRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(1501u, __rpc_handler_1501, "SetTerminalInUseServerRpc");
        __registerRpc(1502u, __rpc_handler_1502, "KickOffTerminalClientRpc");
        base.__initializeRpcs();
    }
}

public class StartMatchLever : NetworkBehaviour
{
    /// <summary>True while the lever stands at "start".</summary>
    public bool leverHasBeenPulled;

    public void BeginHoldingInteractOnLever()
    {
        // The player starts holding the lever; the pull itself comes with the trigger's interact.
    }

    public void LeverAnimation()
    {
        leverHasBeenPulled = !leverHasBeenPulled;
        PlayLeverPullEffectsServerRpc(leverHasBeenPulled);
    }

    public void PullLever()
    {
        if (leverHasBeenPulled)
        {
            StartOfRound.Instance.StartGameServerRpc();
        }
        else
        {
            StartOfRound.Instance.EndGameServerRpc();
        }
    }

    [ServerRpc(RequireOwnership = false)]
    public void PlayLeverPullEffectsServerRpc(bool leverPulled)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendServerRpc(1601u, w => w.WriteValueSafe(leverPulled));
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        PlayLeverPullEffectsClientRpc(leverPulled);
    }

    static void __rpc_handler_1601(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool leverPulled);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartMatchLever)target).PlayLeverPullEffectsServerRpc(leverPulled);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ClientRpc]
    public void PlayLeverPullEffectsClientRpc(bool leverPulled)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendClientRpc(1602u, w => w.WriteValueSafe(leverPulled));
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        leverHasBeenPulled = leverPulled;
        Console.WriteLine(leverPulled ? "The lever is pulled to start." : "The lever is pulled to leave.");
    }

    static void __rpc_handler_1602(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool leverPulled);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartMatchLever)target).PlayLeverPullEffectsClientRpc(leverPulled);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ClientRpc]
    public void CancelStartGameClientRpc()
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendClientRpc(1603u, w => { });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        leverHasBeenPulled = false;
        Console.WriteLine("The lever springs back: the start is cancelled.");
    }

    static void __rpc_handler_1603(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((StartMatchLever)target).CancelStartGameClientRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(1601u, __rpc_handler_1601, "PlayLeverPullEffectsServerRpc");
        __registerRpc(1602u, __rpc_handler_1602, "PlayLeverPullEffectsClientRpc");
        __registerRpc(1603u, __rpc_handler_1603, "CancelStartGameClientRpc");
        base.__initializeRpcs();
    }
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    /// <summary>A switch with two states; otherwise a one-shot animation, such as a bell's ring.</summary>
    public bool isBool;
    public bool boolValue;

    public void TriggerAnimation(PlayerControllerB playerWhoTriggered)
    {
        if (isBool)
        {
            boolValue = !boolValue;
            UpdateAnimServerRpc(boolValue, false, playerWhoTriggered.Slot);
        }
        else
        {
            UpdateAnimTriggerServerRpc();
        }
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdateAnimServerRpc(bool setBool, bool playSecondaryAudios, int playerWhoTriggered)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendServerRpc(1701u, w =>
            {
                w.WriteValueSafe(setBool);
                w.WriteValueSafe(playSecondaryAudios);
                w.WriteValueSafe(playerWhoTriggered);
            });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        UpdateAnimClientRpc(setBool, playSecondaryAudios, playerWhoTriggered);
    }

    static void __rpc_handler_1701(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool setBool);
        reader.ReadValueSafe(out bool playSecondaryAudios);
        reader.ReadValueSafe(out int playerWhoTriggered);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((AnimatedObjectTrigger)target).UpdateAnimServerRpc(setBool, playSecondaryAudios, playerWhoTriggered);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ClientRpc]
    public void UpdateAnimClientRpc(bool setBool, bool playSecondaryAudios, int playerWhoTriggered)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendClientRpc(1702u, w =>
            {
                w.WriteValueSafe(setBool);
                w.WriteValueSafe(playSecondaryAudios);
                w.WriteValueSafe(playerWhoTriggered);
            });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        boolValue = setBool;
        Console.WriteLine($"The {name} is flipped {(setBool ? "on" : "off")}.");
    }

    static void __rpc_handler_1702(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool setBool);
        reader.ReadValueSafe(out bool playSecondaryAudios);
        reader.ReadValueSafe(out int playerWhoTriggered);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((AnimatedObjectTrigger)target).UpdateAnimClientRpc(setBool, playSecondaryAudios, playerWhoTriggered);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ServerRpc(RequireOwnership = false)]
    public void UpdateAnimTriggerServerRpc()
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendServerRpc(1703u, w => { });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        UpdateAnimTriggerClientRpc();
    }

    static void __rpc_handler_1703(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((AnimatedObjectTrigger)target).UpdateAnimTriggerServerRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ClientRpc]
    public void UpdateAnimTriggerClientRpc()
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendClientRpc(1704u, w => { });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        Console.WriteLine($"The {name} rings.");
    }

    static void __rpc_handler_1704(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((AnimatedObjectTrigger)target).UpdateAnimTriggerClientRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(1701u, __rpc_handler_1701, "UpdateAnimServerRpc");
        __registerRpc(1702u, __rpc_handler_1702, "UpdateAnimClientRpc");
        __registerRpc(1703u, __rpc_handler_1703, "UpdateAnimTriggerServerRpc");
        __registerRpc(1704u, __rpc_handler_1704, "UpdateAnimTriggerClientRpc");
        base.__initializeRpcs();
    }
}

public class ShipLights : NetworkBehaviour
{
    public bool areLightsOn = true;

    public void ToggleShipLights()
    {
        SetShipLightsServerRpc(!areLightsOn);
    }

    [ServerRpc(RequireOwnership = false)]
    public void SetShipLightsServerRpc(bool setLightsOn)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendServerRpc(1801u, w => w.WriteValueSafe(setLightsOn));
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        SetShipLightsClientRpc(setLightsOn);
    }

    static void __rpc_handler_1801(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool setLightsOn);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((ShipLights)target).SetShipLightsServerRpc(setLightsOn);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ClientRpc]
    public void SetShipLightsClientRpc(bool setLightsOn)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendClientRpc(1802u, w => w.WriteValueSafe(setLightsOn));
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        areLightsOn = setLightsOn;
        Console.WriteLine($"The ship's lights are {(setLightsOn ? "on" : "off")}.");
    }

    static void __rpc_handler_1802(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool setLightsOn);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((ShipLights)target).SetShipLightsClientRpc(setLightsOn);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(1801u, __rpc_handler_1801, "SetShipLightsServerRpc");
        __registerRpc(1802u, __rpc_handler_1802, "SetShipLightsClientRpc");
        base.__initializeRpcs();
    }
}

public class PlaceableShipObject : MonoBehaviour
{
    public Collider placeObjectCollider;
    public Transform mainMesh;
    public int unlockableID;
    public bool inUse;
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance { get; private set; }

    public bool InBuildMode;
    public PlayerControllerB player;
    public PlaceableShipObject placingObject;
    public int placeableShipObjectsMask = 1 << 26;
    private float _placedAt = -10f;

    public float timeSincePlacingObject => Time.realtimeSinceStartup - _placedAt;

    private void Awake()
    {
        Instance = this;
    }

    public bool PlayerMeetsConditionsToBuild(bool log = true)
        => player != null && !player.isPlayerDead && !player.inTerminalMenu && !player.isTypingChat && !player.inSpecialInteractAnimation;

    /// <summary>Picks up the furniture the player looks at, within 4 units.</summary>
    public void EnterBuildMode(InputAction.CallbackContext context)
    {
        player = GameNetworkManager.Instance.localPlayerController;
        if (!context.performed || InBuildMode || !PlayerMeetsConditionsToBuild())
        {
            return;
        }
        var camera = player.gameplayCamera.transform;
        if (!Physics.Raycast(camera.position, camera.forward, out var hit, 4f, placeableShipObjectsMask, QueryTriggerInteraction.Ignore)
            || !hit.collider.gameObject.CompareTag("PlaceableObject") || hit.collider.GetComponent<PlaceableShipObject>() is not { } placeable)
        {
            return;
        }
        placingObject = placeable;
        InBuildMode = true;
        Console.WriteLine($"Build mode: moving the {placingObject.name}.");
    }

    public void CancelBuildMode(bool cancelBeforePlacement = true)
    {
        if (!InBuildMode)
        {
            return;
        }
        InBuildMode = false;
        placingObject = null;
        Console.WriteLine("Build mode closed.");
    }

    /// <summary>Sets the piece down one unit further along and tells the host.</summary>
    public void PlaceShipObject()
    {
        if (!InBuildMode)
        {
            return;
        }
        var placeable = placingObject;
        var position = placeable.transform.position + new Vector3(1f, 0f, 0f);
        placeable.transform.position = position;
        _placedAt = Time.realtimeSinceStartup;
        CancelBuildMode(false);
        PlaceShipObjectServerRpc(position, placeable.mainMesh.eulerAngles, placeable.GetComponent<NetworkObject>(), player.Slot);
    }

    public void StoreObjectLocalClient()
    {
        if (!InBuildMode)
        {
            return;
        }
        var placeable = placingObject;
        CancelBuildMode(false);
        StoreObjectServerRpc(placeable.GetComponent<NetworkObject>(), player.Slot);
    }

    [ServerRpc(RequireOwnership = false)]
    public void PlaceShipObjectServerRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendServerRpc(1901u, w =>
            {
                w.WriteValueSafe(newPosition);
                w.WriteValueSafe(newRotation);
                w.WriteValueSafe(objectRef);
                w.WriteValueSafe(playerWhoMoved);
            });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        PlaceShipObjectClientRpc(newPosition, newRotation, objectRef, playerWhoMoved);
    }

    static void __rpc_handler_1901(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out Vector3 newPosition);
        reader.ReadValueSafe(out Vector3 newRotation);
        reader.ReadValueSafe(out NetworkObjectReference objectRef);
        reader.ReadValueSafe(out int playerWhoMoved);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((ShipBuildModeManager)target).PlaceShipObjectServerRpc(newPosition, newRotation, objectRef, playerWhoMoved);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ClientRpc]
    public void PlaceShipObjectClientRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendClientRpc(1902u, w =>
            {
                w.WriteValueSafe(newPosition);
                w.WriteValueSafe(newRotation);
                w.WriteValueSafe(objectRef);
                w.WriteValueSafe(playerWhoMoved);
            });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        if (!objectRef.TryGet(out var networkObject))
        {
            return;
        }
        var placeable = networkObject.GetComponent<PlaceableShipObject>();
        placeable.transform.position = newPosition;
        placeable.mainMesh.eulerAngles = newRotation;
        StartOfRound.Instance.unlockablesList.unlockables[placeable.unlockableID].inStorage = false;
        Console.WriteLine($"The {placeable.name} stands at {newPosition}.");
    }

    static void __rpc_handler_1902(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out Vector3 newPosition);
        reader.ReadValueSafe(out Vector3 newRotation);
        reader.ReadValueSafe(out NetworkObjectReference objectRef);
        reader.ReadValueSafe(out int playerWhoMoved);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((ShipBuildModeManager)target).PlaceShipObjectClientRpc(newPosition, newRotation, objectRef, playerWhoMoved);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ServerRpc(RequireOwnership = false)]
    public void StoreObjectServerRpc(NetworkObjectReference objectRef, int playerWhoStored)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendServerRpc(1903u, w =>
            {
                w.WriteValueSafe(objectRef);
                w.WriteValueSafe(playerWhoStored);
            });
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        if (objectRef.TryGet(out var networkObject))
        {
            var placeable = networkObject.GetComponent<PlaceableShipObject>();
            StartOfRound.Instance.unlockablesList.unlockables[placeable.unlockableID].inStorage = true;
            Console.WriteLine($"The {placeable.name} is put in storage.");
        }
    }

    static void __rpc_handler_1903(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out NetworkObjectReference objectRef);
        reader.ReadValueSafe(out int playerWhoStored);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((ShipBuildModeManager)target).StoreObjectServerRpc(objectRef, playerWhoStored);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(1901u, __rpc_handler_1901, "PlaceShipObjectServerRpc");
        __registerRpc(1902u, __rpc_handler_1902, "PlaceShipObjectClientRpc");
        __registerRpc(1903u, __rpc_handler_1903, "StoreObjectServerRpc");
        base.__initializeRpcs();
    }
}

public class DepositItemsDesk : NetworkBehaviour
{
    public int timesHeardNoise;
    public float patience = 10f;

    /// <summary>A player makes noise at the desk.</summary>
    public void DetectNoise()
    {
        timesHeardNoise++;
        SetTimesHeardNoiseServerRpc(timesHeardNoise);
        SetPatienceServerRpc(-1f);
    }

    [ServerRpc(RequireOwnership = false)]
    public void SetTimesHeardNoiseServerRpc(float valueChange)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendServerRpc(2001u, w => w.WriteValueSafe(valueChange));
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        Console.WriteLine($"The desk has heard noise {valueChange} times.");
    }

    static void __rpc_handler_2001(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out float valueChange);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((DepositItemsDesk)target).SetTimesHeardNoiseServerRpc(valueChange);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    [ServerRpc(RequireOwnership = false)]
    public void SetPatienceServerRpc(float valueChange)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute)
        {
            __sendServerRpc(2002u, w => w.WriteValueSafe(valueChange));
            return;
        }
        __rpc_exec_stage = __RpcExecStage.Send;
        patience += valueChange;
        Console.WriteLine($"The desk's patience is {patience}.");
    }

    static void __rpc_handler_2002(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out float valueChange);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((DepositItemsDesk)target).SetPatienceServerRpc(valueChange);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(2001u, __rpc_handler_2001, "SetTimesHeardNoiseServerRpc");
        __registerRpc(2002u, __rpc_handler_2002, "SetPatienceServerRpc");
        base.__initializeRpcs();
    }
}
