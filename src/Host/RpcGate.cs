using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.Netcode;

namespace Hogtied.Host
{
    /// <summary>
    /// One incoming server RPC: the behaviour it targets, who sent it and its arguments.
    /// </summary>
    public readonly struct RpcCall
    {
        public readonly NetworkBehaviour Instance;
        public readonly ulong Sender;
        public readonly object[] Args;

        internal RpcCall(NetworkBehaviour instance, ulong sender, object[] args)
        {
            Instance = instance;
            Sender = sender;
            Args = args;
        }

        /// <summary>Whether it came from this host's own connection rather than another client.</summary>
        public bool FromHost => Sender == NetworkManager.ServerClientId;

        public T Target<T>() where T : NetworkBehaviour => (T)Instance;
        public T Arg<T>(int index) => (T)Args[index];
    }

    /// <summary>
    /// Lets the host refuse incoming classic server RPCs. Each RPC's generated handler is patched to note which behaviour, RPC and sender it is
    /// delivering; the RPC method itself gets a prefix that, when called from that handler at the execute stage, runs the gates and skips the method
    /// if one of them blocks. Only the first call per delivery is gated.
    /// </summary>
    public static class RpcGate
    {
        private static Harmony _harmony;

        /// <summary>Handler method handle to the server RPC it delivers.</summary>
        private static readonly Dictionary<nint, MethodBase> _handlerToRpc = new Dictionary<nint, MethodBase>();
        /// <summary>Server RPC method handle to its gates.</summary>
        private static readonly Dictionary<nint, List<Gate>> _gates = new Dictionary<nint, List<Gate>>();
        /// <summary>Handler deliveries in progress, innermost on top.</summary>
        private static readonly Stack<Frame> _frames = new Stack<Frame>();
        /// <summary>
        /// Read by reflection because the field is not public. If it is missing, every gate lets
        /// calls through.
        /// </summary>
        private static readonly FieldInfo _execStage = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");

        /// <summary>
        /// These values are written into the exec stage field: send for gates and refusals, execute
        /// for a call that goes through.
        /// </summary>
        private const int ExecStageSend = 0;
        private const int ExecStageExecute = 1;

        public static void Install(Harmony harmony)
        {
            _harmony = harmony;
            if (_execStage == null) Plugin.Log.LogError("RpcGate: NetworkBehaviour.__rpc_exec_stage not found; gates will not run");
        }

        /// <summary>Refuses the server RPC <paramref name="rpcName"/> on <paramref name="type"/> whenever <paramref name="shouldBlock"/> is true;
        /// <paramref name="onBlocked"/> runs instead. Returns false when the patch could not be installed, with the reason logged.</summary>
        public static bool Block(Type type, string rpcName, Func<RpcCall, bool> shouldBlock, Action<RpcCall> onBlocked = null)
        {
            var description = type?.Name + "." + rpcName;
            try
            {
                if (_harmony == null) throw new InvalidOperationException("RpcGate.Install has not run");
                if (type == null || string.IsNullOrEmpty(rpcName) || shouldBlock == null) throw new ArgumentException("type, rpcName and shouldBlock are required");

                var handlers = FindHandlers(type, rpcName);
                // Overloads share one name, so a single handler cannot be picked and none is
                // gated.
                if (handlers.Count == 0) { Plugin.Log.LogError("RpcGate: no __rpc_handler registered for " + description + "; gate not installed"); return false; }
                if (handlers.Count > 1) { Plugin.Log.LogError($"RpcGate: {description} is overloaded ({handlers.Count} registrations); gate not installed"); return false; }

                var handler = handlers[0];
                var rpc = FindCalledRpc(handler, type, rpcName);
                if (rpc == null) { Plugin.Log.LogError("RpcGate: handler " + handler.Name + " for " + description + " does not call the RPC method; gate not installed"); return false; }

                // Only classic [ServerRpc]: a universal [Rpc] is relayed to the other clients before the host could refuse it.
                var attribute = rpc.GetCustomAttributes(true).FirstOrDefault(a => a is RpcAttribute);
                // Matches the exact attribute type only.
                if (attribute == null || attribute.GetType() != typeof(ServerRpcAttribute))
                {
                    Plugin.Log.LogError("RpcGate: " + description + " is " + (attribute == null ? "not an RPC" : attribute.GetType().Name) + ", only classic [ServerRpc] can be gated (a universal [Rpc] is relayed before the host could refuse it); gate not installed");
                    return false;
                }

                // Each handler and each RPC method is patched once, however many gates it gets.
                if (!_handlerToRpc.ContainsKey(Key(handler)))
                {
                    _harmony.Patch(handler, prefix: new HarmonyMethod(typeof(RpcGate), nameof(HandlerPrefix)), finalizer: new HarmonyMethod(typeof(RpcGate), nameof(HandlerFinalizer)));
                    _handlerToRpc[Key(handler)] = rpc;
                }
                if (!_gates.TryGetValue(Key(rpc), out var list))
                {
                    // Runs before other prefixes on the RPC, so a refused call skips them too.
                    _harmony.Patch(rpc, prefix: new HarmonyMethod(typeof(RpcGate), nameof(RpcPrefix)) { priority = Priority.First });
                    _gates[Key(rpc)] = list = new List<Gate>();
                }
                list.Add(new Gate { ShouldBlock = shouldBlock, OnBlocked = onBlocked, Name = description });
                Plugin.Log.LogDebug("RpcGate: gating " + description + " via " + handler.Name);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogError($"RpcGate: failed to gate {description}: {e}"); return false; }
        }

        /// <summary>The `__rpc_handler_*` methods that <paramref name="type"/>'s own __initializeRpcs registers under <paramref name="rpcName"/>.</summary>
        private static List<MethodInfo> FindHandlers(Type type, string rpcName)
        {
            var initializer = AccessTools.DeclaredMethod(type, "__initializeRpcs");
            if (initializer == null) return new List<MethodInfo>();

            // Each registration loads its handler with ldftn and then the RPC's name with ldstr.
            var handlers = new List<MethodInfo>();
            MethodInfo pendingHandler = null;
            // A string not preceded by a handler is ignored, and a handler with no name after it
            // is replaced by the next one.
            foreach (var instruction in PatchProcessor.GetOriginalInstructions(initializer))
            {
                if (instruction.opcode == OpCodes.Ldftn && instruction.operand is MethodInfo method && method.Name.StartsWith("__rpc_handler_"))
                {
                    pendingHandler = method;
                    continue;
                }
                if (instruction.opcode == OpCodes.Ldstr && instruction.operand is string name && pendingHandler != null)
                {
                    if (name == rpcName) handlers.Add(pendingHandler);
                    pendingHandler = null;
                }
            }
            return handlers;
        }

        /// <summary>The method named <paramref name="rpcName"/> and declared on <paramref name="type"/> that the handler calls.</summary>
        private static MethodInfo FindCalledRpc(MethodInfo handler, Type type, string rpcName)
        {
            foreach (var instruction in PatchProcessor.GetOriginalInstructions(handler))
            {
                // The first call matching both name and declaring type is taken.
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && instruction.operand is MethodInfo method
                    && method.Name == rpcName && method.DeclaringType == type)
                    return method;
            }
            return null;
        }

        /// <summary>
        /// Positional: argument 0 is the target behaviour and argument 2 holds the receive
        /// parameters with the sender.
        /// </summary>
        private static void HandlerPrefix(MethodBase __originalMethod, NetworkBehaviour __0, __RpcParams __2)
        {
            // A frame is pushed even for an unknown handler, so every push has a matching pop in
            // the finalizer.
            if (!_handlerToRpc.TryGetValue(Key(__originalMethod), out var rpc)) rpc = null;
            _frames.Push(new Frame { Target = __0, Rpc = rpc, Sender = __2.Server.Receive.SenderClientId });
        }

        /// <summary>Runs even when the handler throws, so a failure cannot leave a stale frame for the next call.</summary>
        private static Exception HandlerFinalizer(Exception __exception)
        {
            // Guarded so a pop never runs on an empty stack.
            if (_frames.Count > 0) _frames.Pop();
            return __exception;
        }

        private static bool RpcPrefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            // A call made outside a handler delivery, such as a local call, is never gated.
            if (_frames.Count == 0 || _execStage == null) return true;
            // Only the first call of the handler's own RPC on the handler's own instance is gated; anything else passes.
            var frame = _frames.Peek();
            var instance = __instance as NetworkBehaviour;
            // Marking the frame used lets a second or recursive call of the RPC within the same
            // delivery pass.
            if (frame.Used || instance == null || !ReferenceEquals(frame.Target, instance) || frame.Rpc == null || Key(frame.Rpc) != Key(__originalMethod)) return true;
            frame.Used = true;

            var networkManager = NetworkManager.Singleton;
            // Only the server side at the execute stage is gated. The sending path of the same
            // method passes.
            if (networkManager == null || !networkManager.IsServer || GetStage(instance) != ExecStageExecute) return true;
            if (!_gates.TryGetValue(Key(__originalMethod), out var gates)) return true;

            var call = new RpcCall(instance, frame.Sender, __args);

            // The gates and their refusals run with the stage set to send; it is set back to execute when the call goes through.
            SetStage(instance, ExecStageSend);
            foreach (var gate in gates)
            {
                bool block;
                // A gate that throws is logged and treated as not blocking, so later gates still
                // decide.
                try { block = gate.ShouldBlock(call); }
                catch (Exception e) { Plugin.Log.LogError($"RpcGate: gate on {gate.Name} threw: {e}"); continue; }
                if (block)
                {
                    // A refusal whose onBlocked throws still skips the RPC.
                    try { gate.OnBlocked?.Invoke(call); }
                    catch (Exception e) { Plugin.Log.LogError($"RpcGate: onBlocked for {gate.Name} threw: {e}"); }
                    return false;
                }
            }

            SetStage(instance, ExecStageExecute);
            return true;
        }

        private static nint Key(MethodBase method) => method.MethodHandle.Value;

        private static int GetStage(NetworkBehaviour instance) => Convert.ToInt32(_execStage.GetValue(instance));
        /// <summary>
        /// The field's type is an enum, so the int is converted to that enum before it is set.
        /// </summary>
        private static void SetStage(NetworkBehaviour instance, int stage) => _execStage.SetValue(instance, Enum.ToObject(_execStage.FieldType, stage));

        private sealed class Gate
        {
            public Func<RpcCall, bool> ShouldBlock;
            public Action<RpcCall> OnBlocked;
            public string Name;
        }

        private sealed class Frame
        {
            public NetworkBehaviour Target;
            public MethodBase Rpc;
            public ulong Sender;
            public bool Used;
        }
    }
}
