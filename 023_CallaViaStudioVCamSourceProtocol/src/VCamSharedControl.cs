/*
 * Maps a fixed-size control block, laid out as VCamControlBlock, from a file into memory so one
 * process can publish camera session state and others can read it. CreateWriter creates or resizes
 * the file and resets the header. TryOpenReader maps it read-only, and TryOpenForBackChannel maps
 * it read-write without writer rights. The writer moves the state to Configured in
 * WriteSessionConfig and to Ready in PublishSharedHandle, and stamps each frame with PublishFrame.
 * Memory barriers order the stores so that a reader which sees a flag, state or handle kind also
 * sees the fields written before it.
 */
namespace CallaVia.Studio.VCamSource.Protocol
{
    using System;
    using System.IO;
    using System.IO.MemoryMappedFiles;
    using System.Runtime.InteropServices;
    using System.Threading;

    public sealed class VCamSharedControl : IDisposable
    {
        private readonly MemoryMappedFile _mmf;
        private readonly MemoryMappedViewAccessor _view;
        private readonly bool _ownsMap;

        /// <summary>
        /// Offsets come from the struct layout at run time, so the reads and writes here follow
        /// whatever VCamControlBlock defines.
        /// </summary>
        private static readonly long OffsetMagic = Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.Magic)).ToInt64();
        private static readonly long OffsetVersion = Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.Version)).ToInt64();
        private static readonly long OffsetState = Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.State)).ToInt64();
        private static readonly long OffsetWidth = Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.Width)).ToInt64();
        private static readonly long OffsetHeight = Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.Height)).ToInt64();
        private static readonly long OffsetFps = Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.Fps)).ToInt64();
        private static readonly long OffsetFormat = Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.Format)).ToInt64();
        private static readonly long OffsetHandleKind = Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.HandleKind)).ToInt64();
        private static readonly long OffsetSharedHandle = Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.SharedHandle)).ToInt64();
        private static readonly long OffsetOwnerPid = Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.OwnerPid)).ToInt64();
        private static readonly long OffsetFrameCounter = Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.FrameCounter)).ToInt64();
        private static readonly long OffsetPtsNs = Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.PtsNs)).ToInt64();
        private static readonly long OffsetAdapterLuidLow = Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.AdapterLuidLow)).ToInt64();
        private static readonly long OffsetAdapterLuidHigh = Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.AdapterLuidHigh)).ToInt64();
        private static readonly long OffsetGpuCapability = Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.GpuCapability)).ToInt64();
        private static readonly long OffsetFrameMetadataFlags =
            Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.FrameMetadataFlags)).ToInt64();
        private static readonly long OffsetFrameMetadataSessionLow =
            Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.FrameMetadataSessionLow)).ToInt64();
        private static readonly long OffsetFrameMetadataSessionHigh =
            Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.FrameMetadataSessionHigh)).ToInt64();
        private static readonly long OffsetGpuPublicationGeneration =
            Marshal.OffsetOf<VCamControlBlock>(nameof(VCamControlBlock.GpuPublicationGeneration)).ToInt64();

        /// <summary>
        /// Both the file length and the view size are set to this, so every offset above must fall
        /// inside it.
        /// </summary>
        private static readonly long BlockSize = Marshal.SizeOf<VCamControlBlock>();

        /// <summary>
        /// ownsMap is true only for CreateWriter. It decides whether EnsureWriter allows writes and
        /// whether Dispose resets the state.
        /// </summary>
        private VCamSharedControl(MemoryMappedFile mmf, MemoryMappedViewAccessor view, bool ownsMap)
        {
            _mmf = mmf;
            _view = view;
            _ownsMap = ownsMap;
        }

        public static VCamSharedControl CreateWriter(string? filePath = null)
        {
            filePath ??= VCamProtocol.ControlFilePath;
            string? dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // OpenOrCreate keeps an existing file, and FileShare.ReadWrite lets readers and
            // back-channel users keep their own handles open.
            FileStream fs = new(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            // Truncates or extends the file to exactly one block, so a file left at another size
            // is brought back to the current layout size.
            fs.SetLength(BlockSize);
            FileAclHelper.GrantReadWriteAccess(filePath);
            // With leaveOpen false the map owns the stream, and disposing the map closes the file.
            MemoryMappedFile mmf = MemoryMappedFile.CreateFromFile(
                fs, null, 0, MemoryMappedFileAccess.ReadWrite,
                HandleInheritability.None, leaveOpen: false);
            MemoryMappedViewAccessor view = mmf.CreateViewAccessor(0, BlockSize, MemoryMappedFileAccess.ReadWrite);

            VCamSharedControl control = new(mmf, view, ownsMap: true);
            // Wipes whatever a previous writer left, so readers of a reused file see a fresh Idle
            // header.
            control.InitializeHeader();
            return control;
        }

        public static VCamSharedControl? TryOpenReader(string? filePath = null)
        {
            filePath ??= VCamProtocol.ControlFilePath;
            try
            {
                if (!File.Exists(filePath))
                    return null;
                // Any failure returns null, for example when the file vanishes after the Exists
                // check or is shorter than BlockSize and the view cannot be created.
                FileStream fs = new(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                MemoryMappedFile mmf = MemoryMappedFile.CreateFromFile(
                    fs, null, 0, MemoryMappedFileAccess.Read,
                    HandleInheritability.None, leaveOpen: false);
                MemoryMappedViewAccessor view = mmf.CreateViewAccessor(0, BlockSize, MemoryMappedFileAccess.Read);
                return new VCamSharedControl(mmf, view, ownsMap: false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static VCamSharedControl? TryOpenForBackChannel(string? filePath = null)
        {
            filePath ??= VCamProtocol.ControlFilePath;
            try
            {
                if (!File.Exists(filePath))
                    return null;
                // Read-write like the writer but created with ownsMap false, so guarded write
                // methods throw. Only methods that skip EnsureWriter, such as WriteGpuCapability,
                // can store through it.
                FileStream fs = new(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                MemoryMappedFile mmf = MemoryMappedFile.CreateFromFile(
                    fs, null, 0, MemoryMappedFileAccess.ReadWrite,
                    HandleInheritability.None, leaveOpen: false);
                MemoryMappedViewAccessor view = mmf.CreateViewAccessor(0, BlockSize, MemoryMappedFileAccess.ReadWrite);
                return new VCamSharedControl(mmf, view, ownsMap: false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void InitializeHeader()
        {
            // Zeroing the whole block first leaves every field not set below at zero. That
            // includes width, height, fps, format, handle kind, owner pid, the metadata flag and
            // session, and the GPU publication generation.
            _view.WriteArray(0, new byte[BlockSize], 0, (int)BlockSize);
            _view.Write(OffsetMagic, VCamProtocol.Magic);
            _view.Write(OffsetVersion, VCamProtocol.Version);
            _view.Write(OffsetState, (uint)VCamProtocolState.Idle);
            _view.Write(OffsetSharedHandle, 0UL);
            _view.Write(OffsetFrameCounter, 0UL);
            _view.Write(OffsetPtsNs, 0L);
            _view.Write(OffsetAdapterLuidLow, 0U);
            _view.Write(OffsetAdapterLuidHigh, 0);
            _view.Write(OffsetGpuCapability, (uint)VCamGpuCapability.None);
        }

        public void WriteSessionConfig(uint width, uint height, uint fps, VCamProtocolFormat format, VCamProtocolHandleKind handleKind)
        {
            EnsureWriter();
            // The state changes before the new dimensions are written, and the barrier keeps that
            // order. A reader that still saw Ready from the previous session sees Configured
            // before any field changes.
            _view.Write(OffsetState, (uint)VCamProtocolState.Configured);
            Thread.MemoryBarrier();
            // A new session must hide any metadata left by a previous session.
            ClearFrameMetadataPublication();
            _view.Write(OffsetWidth, width);
            _view.Write(OffsetHeight, height);
            _view.Write(OffsetFps, fps);
            _view.Write(OffsetFormat, (uint)format);
            _view.Write(OffsetHandleKind, (uint)handleKind);
        }

        public void PublishSharedHandle(IntPtr handle)
        {
            EnsureWriter();
            // The handle is stored as 64 bits whatever the pointer width; ReadSharedHandle casts
            // it back through long.
            _view.Write(OffsetSharedHandle, (ulong)handle.ToInt64());
            _view.Write(OffsetOwnerPid, (uint)System.Diagnostics.Process.GetCurrentProcess().Id);
            // The handle and owner pid must be visible before Ready, because a reader that sees
            // Ready may open the handle at once.
            Thread.MemoryBarrier();
            _view.Write(OffsetState, (uint)VCamProtocolState.Ready);
        }

        public void WriteFrameMetadataPublication(Guid sessionId)
        {
            EnsureWriter();
            // The Guid is split through VCamControlBlock's own helper, so the two halves match
            // what a reader of the block reassembles.
            VCamControlBlock scratch = default;
            scratch.SetFrameMetadataSession(sessionId);
            // Clearing the flag, writing the session, then setting the flag, with barriers
            // between, means a reader that reads the flag first never accepts a half-written
            // session.
            _view.Write(OffsetFrameMetadataFlags, 0U);
            Thread.MemoryBarrier();
            _view.Write(OffsetFrameMetadataSessionLow, scratch.FrameMetadataSessionLow);
            _view.Write(OffsetFrameMetadataSessionHigh, scratch.FrameMetadataSessionHigh);
            Thread.MemoryBarrier();
            _view.Write(OffsetFrameMetadataFlags, VCamProtocol.FrameMetadataPublicationFlag);
        }

        private void ClearFrameMetadataPublication()
        {
            // The flag goes down before the session halves are zeroed, so no reader sees the flag
            // set alongside a partly cleared session.
            _view.Write(OffsetFrameMetadataFlags, 0U);
            Thread.MemoryBarrier();
            _view.Write(OffsetFrameMetadataSessionLow, 0UL);
            _view.Write(OffsetFrameMetadataSessionHigh, 0UL);
        }

        public void WriteGpuPublication(IntPtr sharedHandle, uint adapterLuidLow, int adapterLuidHigh)
        {
            EnsureWriter();
            // Increments the shared generation, for example from 4 to 5. checked makes it throw
            // OverflowException instead of wrapping to zero at ulong.MaxValue.
            ulong generation = checked(_view.ReadUInt64(OffsetGpuPublicationGeneration) + 1UL);
            // The new generation is visible before the handle and LUID change, so a reader that
            // compares ReadGpuPublicationGeneration before and after its reads can detect a
            // publication in progress.
            _view.Write(OffsetGpuPublicationGeneration, generation);
            Thread.MemoryBarrier();
            _view.Write(OffsetSharedHandle, (ulong)sharedHandle.ToInt64());
            _view.Write(OffsetOwnerPid, (uint)Environment.ProcessId);
            _view.Write(OffsetAdapterLuidLow, adapterLuidLow);
            _view.Write(OffsetAdapterLuidHigh, adapterLuidHigh);
            // Each new publication resets the capability to None, discarding any value set for an
            // earlier texture. The state field is not touched here.
            _view.Write(OffsetGpuCapability, (uint)VCamGpuCapability.None);
            // Publish the handle kind last.
            Thread.MemoryBarrier();
            _view.Write(OffsetHandleKind, (uint)VCamProtocolHandleKind.D3D11Texture);
        }

        public void PublishFrame(ulong counter, long ptsNs)
        {
            EnsureWriter();
            // The timestamp is stored before the counter with no barrier between them.
            // ReadLatestFrame reads them in the reverse order.
            _view.Write(OffsetPtsNs, ptsNs);
            _view.Write(OffsetFrameCounter, counter);
        }

        public void WriteState(VCamProtocolState state)
        {
            EnsureWriter();
            // The barrier keeps all earlier writes ahead of the state change that readers poll.
            Thread.MemoryBarrier();
            _view.Write(OffsetState, (uint)state);
            // A new lifecycle must never inherit metadata from the one that just ended.
            if (state == VCamProtocolState.Idle ||
                state == VCamProtocolState.Stopping)
            {
                Thread.MemoryBarrier();
                // Idle and Stopping also clear the metadata publication, after the new state is
                // stored.
                ClearFrameMetadataPublication();
            }
        }

        /// <summary>Reads the versioned block. Frame metadata is visible only when
        /// <see cref="VCamControlBlock.HasFrameMetadataPublication"/> is true.</summary>
        public bool TryReadFullBlock(out VCamControlBlock block)
        {
            // Copies the whole block at once, and this copy is filled even when the method returns
            // false.
            _view.Read(0, out block);
            if (block.Version >= VCamProtocol.Version)
            {
                // For version 4 and later, the metadata fields are read again with the flag first
                // and a barrier before the session halves. This mirrors the writer's order, so the
                // session is kept only alongside the flag value that guarded it.
                uint metadataFlags = _view.ReadUInt32(OffsetFrameMetadataFlags);
                Thread.MemoryBarrier();
                block.FrameMetadataSessionLow = _view.ReadUInt64(OffsetFrameMetadataSessionLow);
                block.FrameMetadataSessionHigh = _view.ReadUInt64(OffsetFrameMetadataSessionHigh);
                block.GpuPublicationGeneration = _view.ReadUInt64(OffsetGpuPublicationGeneration);
                block.FrameMetadataFlags = metadataFlags;
            }
            // Returns the block's own IsValid result, defined on VCamControlBlock.
            return block.IsValid;
        }

        public ulong ReadGpuPublicationGeneration()
        {
            ulong generation = _view.ReadUInt64(OffsetGpuPublicationGeneration);
            // The barrier keeps later reads of the handle or LUID from moving ahead of this
            // generation read.
            Thread.MemoryBarrier();
            return generation;
        }

        public VCamProtocolState ReadState()
        {
            return (VCamProtocolState)_view.ReadUInt32(OffsetState);
        }

        public IntPtr ReadSharedHandle()
        {
            return new IntPtr((long)_view.ReadUInt64(OffsetSharedHandle));
        }

        public VCamGpuCapability ReadGpuCapability()
        {
            return (VCamGpuCapability)_view.ReadUInt32(OffsetGpuCapability);
        }

        public void WriteGpuCapability(VCamGpuCapability capability)
        {
            // Unlike the other writes it skips EnsureWriter, so a map from TryOpenForBackChannel
            // can set it. A read-only view from TryOpenReader cannot accept the write.
            _view.Write(OffsetGpuCapability, (uint)capability);
        }

        public void ReadAdapterLuid(out uint low, out int high)
        {
            // The low part is unsigned and the high part signed, matching the Windows LUID layout,
            // and both are written that way by WriteGpuPublication.
            low = _view.ReadUInt32(OffsetAdapterLuidLow);
            high = _view.ReadInt32(OffsetAdapterLuidHigh);
        }

        public uint ReadOwnerPid()
        {
            return _view.ReadUInt32(OffsetOwnerPid);
        }

        public void ReadLatestFrame(out ulong frameCounter, out long ptsNs)
        {
            frameCounter = _view.ReadUInt64(OffsetFrameCounter);
            ptsNs = _view.ReadInt64(OffsetPtsNs);
        }

        private void EnsureWriter()
        {
            // Rejects maps from both TryOpenReader and TryOpenForBackChannel, since neither owns
            // the block.
            if (!_ownsMap)
                throw new InvalidOperationException("VCamSharedControl opened as reader — write operations not allowed");
        }

        public void Dispose()
        {
            if (_ownsMap)
            {
                // Setting Idle also clears the metadata publication, so readers stop using this
                // writer's session. Any exception is swallowed so that the view and map are still
                // released.
                try { WriteState(VCamProtocolState.Idle); }
                catch { }
            }
            _view?.Dispose();
            _mmf?.Dispose();
        }
    }
}
