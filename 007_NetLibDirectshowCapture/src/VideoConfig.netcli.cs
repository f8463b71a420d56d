/*
 * Wraps a native video configuration and turns native callbacks into managed events. The
 * constructor registers function pointers for frames and for reactivation with the native config.
 * native_video_handler packages each frame into VideoCapturedEventArgs and raises OnVideoCaptured,
 * while native_reactivate_handler invokes the OnReactivate handlers. The remaining properties read
 * and write fields of the native struct directly. A Device records itself in BindedDevice when
 * given this config.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetLibDirectshowCapture
{
	public class VideoConfig : VideoConfigHandle, IConfig
	{
		private VideoProc _videoProc;

		private ReactivateProc _reactivateProc;

		/// <summary>
		/// Set by Device.VideoConfiguration, which rejects the config if a different Device is
		/// already stored here.
		/// </summary>
		internal Device BindedDevice;

		private VideoCapturedEventHandler _onVideoCaptured;

		private ReactiveEventHandler _onReactivate;

		/// <summary>
		/// The base constructor has already allocated _native, so the callbacks are registered on a
		/// live native object.
		/// </summary>
		public unsafe VideoConfig()
		{
			// The delegates live in fields so they outlast every native call through their pointers.
			_videoProc = native_video_handler;
			_reactivateProc = native_reactivate_handler;
			NativeMethods.SetVideoCallbacks(_native, Marshal.GetFunctionPointerForDelegate(_videoProc),
				Marshal.GetFunctionPointerForDelegate(_reactivateProc));
		}

		private unsafe void native_video_handler(DShow.VideoConfig* config, byte* data, ulong size, long startTime, long stopTime, int rotation)
		{
			// Handlers receive this config both as source and as Config. The native frame pointer
			// is passed through as an IntPtr, and size is cast to int.
			raise_OnVideoCaptured(this, new VideoCapturedEventArgs(this, (IntPtr)data, (int)size, startTime, stopTime, rotation));
		}

		private void native_reactivate_handler()
		{
			var evt = _onReactivate;
			if (evt != null)
				evt();
		}

		public event VideoCapturedEventHandler OnVideoCaptured
		{
			// Synchronized locks on this instance, so concurrent add and remove calls cannot drop
			// a handler.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				_onVideoCaptured = (VideoCapturedEventHandler)Delegate.Combine(_onVideoCaptured, value);
				GC.KeepAlive(this);
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_onVideoCaptured = (VideoCapturedEventHandler)Delegate.Remove(_onVideoCaptured, value);
				GC.KeepAlive(this);
			}
		}

		[SpecialName]
		protected void raise_OnVideoCaptured(object source, VideoCapturedEventArgs args)
		{
			// The handler is copied to a local before the null check, so a concurrent unsubscribe
			// cannot null it between the test and the call.
			var evt = _onVideoCaptured;
			if (evt != null)
				evt(source, args);
		}

		public event ReactiveEventHandler OnReactivate
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				_onReactivate = (ReactiveEventHandler)Delegate.Combine(_onReactivate, value);
				GC.KeepAlive(this);
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_onReactivate = (ReactiveEventHandler)Delegate.Remove(_onReactivate, value);
				GC.KeepAlive(this);
			}
		}

		[SpecialName]
		protected void raise_OnReactivate()
		{
			var evt = _onReactivate;
			if (evt != null)
				evt();
		}

		public virtual unsafe String Name
		{
			get
			{
				var name = new string(NativeMethods.WideStringData((std.WideString*)_native));
				GC.KeepAlive(this);
				return name;
			}

			set => NativeMethods.SetWideString((std.WideString*)_native, value);
		}

		public virtual unsafe String Path
		{
			get => new string(NativeMethods.WideStringData((std.WideString*)_native + 1));
			set => NativeMethods.SetWideString((std.WideString*)_native + 1, value);
		}

		public unsafe bool UseDefaultConfig
		{
			// Reads the flag by viewing the native video config as a DShow.Config, which relies on
			// the shared leading layout.
			get => ((DShow.Config*)_native)->UseDefaultConfig;
			set => ((DShow.Config*)_native)->UseDefaultConfig = value;
		}

		public unsafe int Cx
		{
			get => _native->Cx;
			set => _native->Cx = value;
		}

		public unsafe int CyAbs
		{
			get => _native->CyAbs;
			set => _native->CyAbs = value;
		}

		/// <summary>
		/// Read-only: no setter writes CyFlip from managed code.
		/// </summary>
		public unsafe bool CyFlip => _native->CyFlip;

		public unsafe long FrameInterval
		{
			get => _native->FrameInterval;
			set => _native->FrameInterval = value;
		}

		public unsafe VideoFormat Format
		{
			get => _native->Format;
			set => _native->Format = value;
		}

		public unsafe VideoFormat InternalFormat
		{
			get => _native->InternalFormat;
			set => _native->InternalFormat = value;
		}

		private delegate void ReactivateProc();

		public delegate void ReactiveEventHandler();

		public delegate void VideoCapturedEventHandler(object source, VideoCapturedEventArgs args);

		/// <summary>
		/// The native side calls through the registered pointer, so its signature must match the
		/// callback type the native code expects.
		/// </summary>
		private unsafe delegate void VideoProc(DShow.VideoConfig* config, byte* data, ulong size, long startTime, long stopTime, int rotation);
	}
}
