// Stand-in for the game's player controller and its items: what the plugin reads and patches, and
// the grab, use and drop that the stand-in game's hands reach. RPCs have the shape Netcode's code
// generator gives a game class. Written from the plugin's calls, not from the game's code.
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "";
        public ulong playerSteamId;
        public bool sentPlayerValues;

        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isTestingPlayer;
        public bool inSpecialMenu;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool inSpecialInteractAnimation;
        public InteractTrigger currentTriggerInAnimationWith;
        public bool isClimbingLadder;
        public bool isInHangarShipRoom = true;
        public float sinkingValue;

        public Camera gameplayCamera;
        public Transform localItemHolder;
        public Transform playerEye;
        public float grabDistance = 3f;
        public int interactableObjectsMask = 1 << 6;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        public bool twoHanded;
        public bool equippedUsableItemQE;
        public bool isGrabbingObjectAnimation;
        public bool throwingObject;
        public float timeSinceSwitchingSlots = 1f;

        /// <summary>This player's index in StartOfRound.allPlayerScripts.</summary>
        public int Slot => Array.IndexOf(StartOfRound.Instance.allPlayerScripts, this);

        private bool IsLocalPlayer => GameNetworkManager.Instance != null && ReferenceEquals(GameNetworkManager.Instance.localPlayerController, this);

        /// <summary>The local player takes control of this body.</summary>
        public void ConnectClientToPlayerObject()
        {
            isPlayerControlled = true;
        }

        public bool CanUseItem()
            => isPlayerControlled && !isPlayerDead && currentlyHeldObjectServer != null && !inTerminalMenu && !isTypingChat;

        public int FirstEmptyItemSlot(GrabbableObject item) => Array.IndexOf(ItemSlots, null);

        public void ActivateItem_performed(InputAction.CallbackContext context)
        {
            if (context.performed && CanUseItem())
            {
                currentlyHeldObjectServer.UseItemOnClient();
            }
        }

        public void ActivateItem_canceled(InputAction.CallbackContext context)
        {
            // Letting go of the button ends nothing that the stand-in items start.
        }

        public void ItemSecondaryUse_performed(InputAction.CallbackContext context)
        {
            if (context.performed && equippedUsableItemQE && CanUseItem())
            {
                currentlyHeldObjectServer.ItemInteractLeftRight(false);
            }
        }

        public void ItemTertiaryUse_performed(InputAction.CallbackContext context)
        {
            // The stand-in game has no key for this.
        }

        public void QEItemInteract_performed(InputAction.CallbackContext context)
        {
            // The stand-in game has no key for this.
        }

        /// <summary>Grabs the item under the camera's ray; the host confirms or refuses the grab.</summary>
        public void BeginGrabObject()
        {
            var camera = gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(camera.position, camera.forward), out var hit, grabDistance, interactableObjectsMask)
                || !hit.collider.CompareTag("PhysicsProp"))
            {
                return;
            }
            var item = hit.collider.GetComponent<GrabbableObject>();
            if (item == null || !item.grabbable || item.isHeld || inSpecialInteractAnimation || isGrabbingObjectAnimation || FirstEmptyItemSlot(item) == -1)
            {
                return;
            }
            isGrabbingObjectAnimation = true;
            Console.WriteLine($"You reach for the {item.itemProperties.itemName}.");
            GrabObjectServerRpc(item.NetworkObject);
        }

        public void DropAllHeldItemsAndSync(Vector3 playerPosition, Vector3 holderPosition, Vector3 holderRotation, Vector3 eyePosition, Vector3 eyeRotation)
        {
            DropAllHeldItemsServerRpc();
        }

        /// <summary>Called on the host: every game drops this player's items.</summary>
        public void DropAllHeldItemsAndSyncNonexact()
        {
            DropAllHeldItemsClientRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            if (__rpc_exec_stage != __RpcExecStage.Execute)
            {
                __sendServerRpc(1401u, w => w.WriteValueSafe(grabbedObject));
                return;
            }
            __rpc_exec_stage = __RpcExecStage.Send;
            var valid = grabbedObject.TryGet(out var networkObject) && !networkObject.GetComponent<GrabbableObject>().isHeld;
            GrabObjectClientRpc(valid, grabbedObject);
        }

        static void __rpc_handler_1401(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out NetworkObjectReference grabbedObject);
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((PlayerControllerB)target).GrabObjectServerRpc(grabbedObject);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        [ClientRpc]
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (__rpc_exec_stage != __RpcExecStage.Execute)
            {
                __sendClientRpc(1402u, w =>
                {
                    w.WriteValueSafe(grabValidated);
                    w.WriteValueSafe(grabbedObject);
                });
                return;
            }
            __rpc_exec_stage = __RpcExecStage.Send;
            isGrabbingObjectAnimation = false;
            if (!grabbedObject.TryGet(out var networkObject))
            {
                return;
            }
            var item = networkObject.GetComponent<GrabbableObject>();
            if (!grabValidated)
            {
                if (IsLocalPlayer)
                {
                    Console.WriteLine($"Your grab of the {item.itemProperties.itemName} failed.");
                }
                return;
            }
            item.isHeld = true;
            ItemSlots[FirstEmptyItemSlot(item)] = item;
            currentlyHeldObjectServer = item;
            isHoldingObject = true;
            equippedUsableItemQE = !item.itemProperties.isScrap;
            Console.WriteLine($"{playerUsername} picks up the {item.itemProperties.itemName}.");
        }

        static void __rpc_handler_1402(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out bool grabValidated);
            reader.ReadValueSafe(out NetworkObjectReference grabbedObject);
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((PlayerControllerB)target).GrabObjectClientRpc(grabValidated, grabbedObject);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        [ServerRpc(RequireOwnership = false)]
        public void DropAllHeldItemsServerRpc()
        {
            if (__rpc_exec_stage != __RpcExecStage.Execute)
            {
                __sendServerRpc(1403u, w => { });
                return;
            }
            __rpc_exec_stage = __RpcExecStage.Send;
            DropAllHeldItemsClientRpc();
        }

        static void __rpc_handler_1403(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((PlayerControllerB)target).DropAllHeldItemsServerRpc();
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        [ClientRpc]
        public void DropAllHeldItemsClientRpc()
        {
            if (__rpc_exec_stage != __RpcExecStage.Execute)
            {
                __sendClientRpc(1404u, w => { });
                return;
            }
            __rpc_exec_stage = __RpcExecStage.Send;
            foreach (var item in ItemSlots.Where(i => i != null))
            {
                item.isHeld = false;
                Console.WriteLine($"{playerUsername} drops the {item.itemProperties.itemName}.");
            }
            Array.Clear(ItemSlots);
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            equippedUsableItemQE = false;
        }

        static void __rpc_handler_1404(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((PlayerControllerB)target).DropAllHeldItemsClientRpc();
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        protected override void __initializeRpcs()
        {
            // These RPC ids are fixed small numbers; Netcode's code generator derives each id from
            // a hash of the RPC method's signature.
            __registerRpc(1401u, __rpc_handler_1401, "GrabObjectServerRpc");
            __registerRpc(1402u, __rpc_handler_1402, "GrabObjectClientRpc");
            __registerRpc(1403u, __rpc_handler_1403, "DropAllHeldItemsServerRpc");
            __registerRpc(1404u, __rpc_handler_1404, "DropAllHeldItemsClientRpc");
            base.__initializeRpcs();
        }
    }
}

public class Item
{
    public string itemName = "";
    public bool isScrap;
    public bool requiresBattery;
    public bool canBeGrabbedBeforeGameStart = true;
}

public class Battery
{
    public bool empty;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Battery insertedBattery;
    public bool grabbable = true;
    public bool isHeld;
    public bool isPocketed;

    public void UseItemOnClient(bool buttonDown = true)
    {
        Console.WriteLine($"You use the {itemProperties.itemName}.");
    }

    public virtual void ItemInteractLeftRight(bool right)
    {
    }
}

/// <summary>A tool with a secondary use.</summary>
public class Shovel : GrabbableObject
{
    public override void ItemInteractLeftRight(bool right)
    {
        Console.WriteLine($"You turn the {itemProperties.itemName} {(right ? "right" : "left")}.");
    }
}
