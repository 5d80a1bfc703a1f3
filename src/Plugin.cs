/*
 * Loads the plugin under BepInEx. Awake publishes the instance and logger, binds the config
 * entries, creates one Harmony instance and passes it to each module's Install in a fixed order. A
 * module that fails is logged and not rethrown. PluginConfig holds the bound entries as static
 * properties for the rest of the code to read.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Hogtied.Client;
using Hogtied.Host;
using Hogtied.Net;
using HarmonyLib;
using UnityEngine;

namespace Hogtied
{
    [BepInPlugin("hogtied", "Hogtied", "0.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        Harmony _harmony;

        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        void Awake()
        {
            // Log is assigned before any Install call because Install's catch block writes to it.
            Instance = this;
            Log = Logger;

            // Config is bound before the modules install, so its entries are already set when any
            // Install runs.
            PluginConfig.Bind(Config);
            _harmony = new Harmony("hogtied");

            // One module failing to install must not stop the others.
            Install(nameof(RpcGate), RpcGate.Install);
            Install(nameof(Messages), Messages.Install);
            Install(nameof(ChatCommands), ChatCommands.Install);
            Install(nameof(VoteManager), VoteManager.Install);
            Install(nameof(HostRejections), HostRejections.Install);
            Install(nameof(LocalBlocks), LocalBlocks.Install);
            Install(nameof(TerminalCommands), TerminalCommands.Install);
            Install(nameof(VotePopup), VotePopup.Install);

            Log.LogInfo("Hogtied 0.1.0 loaded");
        }

        void Install(string module, System.Action<Harmony> install)
        {
            try
            {
                install(_harmony);
            }
            catch (System.Exception e)
            {
                Log.LogError($"Module {module} failed to install: {e}");
            }
        }
    }

    internal static class PluginConfig
    {
        public static ConfigEntry<int> VoteDurationSeconds { get; private set; }
        public static ConfigEntry<int> FailedVoteCooldownSeconds { get; private set; }
        public static ConfigEntry<bool> DebugCommands { get; private set; }

        public static void Bind(ConfigFile config)
        {
            // AcceptableValueRange makes BepInEx keep the value within 5 to 300 seconds, with a
            // default of 30.
            VoteDurationSeconds = config.Bind(
                "Voting", "VoteDurationSeconds", 30,
                new ConfigDescription("How long a vote runs, in seconds.", new AcceptableValueRange<int>(5, 300)));
            // The range runs from 0 to 3600 seconds, with a default of 60.
            FailedVoteCooldownSeconds = config.Bind(
                "Voting", "FailedVoteCooldownSeconds", 60,
                new ConfigDescription("Seconds a player must wait to start another vote after one they started fails.",
                    new AcceptableValueRange<int>(0, 3600)));
            // Off by default; this entry has a plain description, so no range applies.
            DebugCommands = config.Bind(
                "Debug", "DebugCommands", false,
                "Host-only /forcetie, /forceuntie and /testvote commands for solo testing.");
        }
    }
}
