/*
 * Groups the conversion requests of one pass by key, so that members with equal keys share one
 * converted frame. Join returns an active group whose key matches, or else starts a recycled or
 * new one. The first Acquire on a group rents a frame from the shared pool and converts into it.
 * Later members get that same frame back. EndPass, which BeginPass also runs, releases each active
 * group's frame and clears the group, but keeps the group objects for reuse.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace CallaVia.Studio.Engine.Output
{
    /// <summary>
    /// Reference groups for one portable Convert pass. Shares are pass-local:
    /// EndPass retires every lease.
    /// </summary>
    internal sealed class PortableProgramConversionShares
    {
        /// <summary>
        /// This list only grows, and entries at or past _activeGroups are idle groups kept for
        /// reuse.
        /// </summary>
        private readonly List<Group> _groups = new List<Group>();
        private readonly ProgramFrameLeasePool _frames = new ProgramFrameLeasePool();
        private int _activeGroups;

        internal int IdleFrameLeases => _frames.IdleCount;

        internal int OutstandingFrames => _frames.Outstanding;

        /// <summary>
        /// Starting a pass first retires any leases left over from a pass that was never ended.
        /// </summary>
        internal void BeginPass() => EndPass();

        internal void EndPass()
        {
            for (int index = 0; index < _activeGroups; index++)
            {
                _groups[index].Reset();
            }
            _activeGroups = 0;
        }

        internal Group Join(ProgramConversionKey key)
        {
            // The search over active groups is linear, and record struct equality compares all
            // five key fields.
            for (int index = 0; index < _activeGroups; index++)
            {
                var candidate = _groups[index];
                if (candidate.Key != key) continue;
                candidate.Members++;
                return candidate;
            }

            // A new group is allocated only when every pooled group is already in use.
            if (_activeGroups == _groups.Count) _groups.Add(new Group(_frames));
            var group = _groups[_activeGroups++];
            group.Start(key);
            return group;
        }

        internal sealed class Group
        {
            private readonly ProgramFrameLeasePool _frames;
            private ProgramFrameLease? _frame;

            public Group(ProgramFrameLeasePool frames)
            {
                _frames = frames;
            }

            internal ProgramConversionKey Key { get; private set; }
            internal int Members { get; set; }

            internal void Start(ProgramConversionKey key)
            {
                Key = key;
                Members = 1;
            }

            internal void Reset()
            {
                Key = default;
                Members = 0;
                // The field is cleared before release so that the group never holds a lease it has
                // already returned.
                var frame = _frame;
                _frame = null;
                frame?.Release();
            }

            internal ProgramFrameLease Acquire(
                OutputPipeline.PortableProgramChannel converter, SKImage source, int length)
            {
                if (_frame != null)
                {
                    // All members read one buffer, so a request with a different length cannot be
                    // served from it.
                    if (_frame.Length != length)
                    {
                        throw new InvalidOperationException(
                            "Members of one shared conversion must reserve identical packed frames.");
                    }
                    converter.CountSharedConversion();
                    return _frame;
                }

                // If conversion throws, the lease goes back to the pool and _frame stays null, so
                // the next member tries the conversion again.
                var lease = _frames.Rent(length);
                try { converter.ConvertInto(source, lease.Destination); }
                catch { lease.Release(); throw; }
                _frame = lease;
                return lease;
            }
        }
    }
}
