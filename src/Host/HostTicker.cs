using System;
using Hogtied.Net;
using Hogtied.Shared;
using UnityEngine;

namespace Hogtied.Host
{
    /// <summary>
    /// Runs the mod's periodic ticks from Unity's Update. On the host the vote tick runs five times a second and the state and message ticks once a
    /// second; on a client only the client message tick runs, once a second.
    /// </summary>
    internal sealed class HostTicker : MonoBehaviour
    {
        /// <summary>
        /// On a client this interval paces the client message tick; on the host it paces the state
        /// and message ticks.
        /// </summary>
        private const float SlowInterval = 1f;
        private const float VoteInterval = 0.2f;

        private static HostTicker _instance;
        private float _nextSlow;
        private float _nextVote;

        /// <summary>
        /// Idempotent. The object is hidden and survives scene loads, so one ticker lasts for the
        /// whole session.
        /// </summary>
        public static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("HogtiedHostTicker");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<HostTicker>();
        }

        private void Update()
        {
            // Real time is used so that changes to timeScale do not slow or stop the ticks.
            var now = Time.realtimeSinceStartup;
            if (!Players.IsHost)
            {
                if (now >= _nextSlow)
                {
                    // The next run is set from now, not from the last deadline, so after a stall
                    // it runs once rather than catching up.
                    _nextSlow = now + SlowInterval;
                    Run(Messages.ClientTick, "Messages");
                }
                return;
            }
            if (now >= _nextVote)
            {
                _nextVote = now + VoteInterval;
                Run(VoteManager.Tick, "VoteManager");
            }
            if (now >= _nextSlow)
            {
                _nextSlow = now + SlowInterval;
                Run(HogtieState.HostTick, "HogtieState");
                Run(Messages.HostTick, "Messages");
            }
        }

        private static void Run(Action tick, string name)
        {
            // A throwing tick is logged and the other ticks still run.
            try { tick(); }
            catch (Exception e) { Plugin.Log.LogError($"{name} tick failed: {e}"); }
        }
    }
}
