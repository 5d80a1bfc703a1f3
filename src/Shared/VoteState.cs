/*
 * Describes one vote as the host reports it and carries it over the network. VoteSnapshot writes
 * and reads its fields in one fixed order. VoteState keeps the most recently applied snapshot,
 * stamps when it arrived, and notifies listeners. Between packets, the remaining time is derived
 * locally from that arrival stamp.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Hogtied.Shared
{
    /// <summary>What a vote is for. It travels as one byte.</summary>
    public enum VoteKind : byte
    {
        Hogtie,
        Untie,
        Test,
    }

    /// <summary>Where a vote stands. It travels as one byte.</summary>
    public enum VoteStatus : byte
    {
        Running,
        Passed,
        Failed,
    }

    /// <summary>Where one vote stands.</summary>
    public sealed class VoteSnapshot
    {
        /// <summary>
        /// Used as TargetClientId when a vote has no target; CanVote then excludes only a client
        /// whose id equals this value.
        /// </summary>
        public const ulong NoTarget = ulong.MaxValue;

        public int Id;

        public VoteKind Kind;

        public ulong StarterClientId;
        public string StarterName = "";
        public ulong TargetClientId = NoTarget;
        public string TargetName = "";

        public float SecondsLeft;

        public int Yes;
        public int No;
        public int Needed;

        public VoteStatus Status;

        public ulong[] YesVoters = Array.Empty<ulong>();
        public ulong[] NoVoters = Array.Empty<ulong>();

        public bool IsRunning => Status == VoteStatus.Running;

        /// <summary>The person a vote is about may watch but not vote.</summary>
        public bool CanVote(ulong clientId) => clientId != TargetClientId;

        /// <summary>
        /// Yes ballots are checked first; null means the client cast neither.
        /// </summary>
        public bool? BallotOf(ulong clientId)
        {
            if (YesVoters.Contains(clientId))
            {
                return true;
            }

            if (NoVoters.Contains(clientId))
            {
                return false;
            }

            return null;
        }

        // Room for the fixed fields, both names and both id counts, plus 8 bytes per voter id.
        internal int MaxSize => 576
            + 8 * (YesVoters.Length + NoVoters.Length);

        /// <summary>
        /// Field order here must match Read exactly, because the reader takes values by position.
        /// Null names are sent as empty strings.
        /// </summary>
        internal void Write(FastBufferWriter w)
        {
            w.WriteValueSafe(Id);
            w.WriteValueSafe((byte)Kind);
            w.WriteValueSafe(StarterClientId);
            w.WriteValueSafe(StarterName ?? "");
            w.WriteValueSafe(TargetClientId);
            w.WriteValueSafe(TargetName ?? "");
            w.WriteValueSafe(SecondsLeft);
            w.WriteValueSafe(Yes);
            w.WriteValueSafe(No);
            w.WriteValueSafe(Needed);
            w.WriteValueSafe((byte)Status);
            WriteIds(w, YesVoters);
            WriteIds(w, NoVoters);
        }

        internal static VoteSnapshot Read(FastBufferReader r)
        {
            var s = new VoteSnapshot();
            r.ReadValueSafe(out s.Id);
            // Kind and Status travel as single bytes and are cast straight back to the enums.
            r.ReadValueSafe(out byte kind); s.Kind = (VoteKind)kind;
            r.ReadValueSafe(out s.StarterClientId);
            r.ReadValueSafe(out s.StarterName);
            r.ReadValueSafe(out s.TargetClientId);
            r.ReadValueSafe(out s.TargetName);
            r.ReadValueSafe(out s.SecondsLeft);
            r.ReadValueSafe(out s.Yes);
            r.ReadValueSafe(out s.No);
            r.ReadValueSafe(out s.Needed);
            r.ReadValueSafe(out byte status); s.Status = (VoteStatus)status;
            s.YesVoters = ReadIds(r);
            s.NoVoters = ReadIds(r);
            return s;
        }

        internal static void WriteIds(FastBufferWriter w, ulong[] ids)
        {
            // The count is written first as an int, so ReadIds knows how many ids follow.
            w.WriteValueSafe(ids.Length);
            foreach (var id in ids)
            {
                w.WriteValueSafe(id);
            }
        }

        internal static ulong[] ReadIds(FastBufferReader r)
        {
            r.ReadValueSafe(out int count);
            // Counts below 0 or above 1024 throw instead of allocating, which ends the whole Read.
            if (count < 0 || count > 1024)
            {
                throw new InvalidOperationException($"Bad id count {count}");
            }
            var ids = new ulong[count];
            for (int i = 0; i < count; i++) { r.ReadValueSafe(out ids[i]); }
            return ids;
        }
    }

    /// <summary>The vote as the host last reported it.</summary>
    public static class VoteState
    {
        /// <summary>
        /// Null unless the last snapshot is still running, so passed or failed votes are visible
        /// only through Last.
        /// </summary>
        public static VoteSnapshot Current => Last != null && Last.IsRunning ? Last : null;

        /// <summary>Last word on the vote, running or not.</summary>
        public static VoteSnapshot Last { get; private set; }

        public static event Action Updated;

        /// <summary>
        /// Time.realtimeSinceStartup ignores time scale, so the countdown keeps moving while the
        /// game is slowed or paused.
        /// </summary>
        static float _receivedAt;

        /// <summary>Tallies keep arriving while a vote runs, so this counts down smoothly between packets.</summary>
        public static float SecondsLeft
            => Current != null ? Mathf.Max(0f, Current.SecondsLeft - (Time.realtimeSinceStartup - _receivedAt)) : 0f;

        /// <summary>
        /// SecondsLeft subtracts the arrival time stamped here. A snapshot with 20 seconds left
        /// received at 100s reads 15 at 105s and stops at 0.
        /// </summary>
        internal static void Apply(VoteSnapshot snapshot)
        {
            Last = snapshot;
            _receivedAt = Time.realtimeSinceStartup;
            Raise();
        }

        internal static void Reset()
        {
            // Returning early when nothing is stored keeps listeners from hearing an update that
            // changes nothing.
            if (Last == null)
            {
                return;
            }

            Last = null;
            Raise();
        }

        // A listener throwing must not take down whatever raised this.
        static void Raise()
        {
            try
            {
                // The single try wraps the whole multicast call, so a throwing listener also skips
                // any listeners after it for that raise.
                Updated?.Invoke();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"VoteState.Updated handler failed: {e}");
            }
        }
    }
}
