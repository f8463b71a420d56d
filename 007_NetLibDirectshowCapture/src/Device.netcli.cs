/*
 * Wraps a native capture device graph and controls its capture state. The constructors build the
 * graph, or skip building it when initialize is false. Video and audio configurations are assigned
 * through their properties, which bind the config to this device and push it to the native side.
 * Start needs at least one configuration and turns native status codes into exceptions, and Stop
 * clears the running flag. Configurations can be changed only while the device is not running, so
 * assign them before Start or after Stop.
 */
using System;
using System.Runtime.InteropServices;

namespace NetLibDirectshowCapture
{
	public class Device : DeviceHandle
	{
		/// <summary>
		/// This flag is the only guard against reconfiguring. Start sets it and Stop clears it.
		/// </summary>
		protected bool _isRunning;

		public Device() : base(DShow.InitGraph.Build)
		{
			_isRunning = false;
		}

		/// <summary>
		/// When initialize is false, the base asks the native side for InitGraph.None instead of
		/// Build.
		/// </summary>
		public Device(bool initialize) : base(initialize ? DShow.InitGraph.Build : DShow.InitGraph.None)
		{
			_isRunning = false;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Valid()
		{
			var result = NativeMethods.IsDeviceStreaming(_native);
			GC.KeepAlive(this);
			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool ResetGraph()
		{
			var result = NativeMethods.IsDeviceConnected(_native);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe void ShutdownGraph()
		{
			NativeMethods.StartDevice(_native);
			GC.KeepAlive(this);
		}

		private int _VideoManagedBufferSize;

		private int _AudioManagedBufferSize;

		private VideoConfig _videoConfiguration;

		public bool Running
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return _isRunning;
			}
		}

		public unsafe VideoConfig VideoConfiguration
		{
			get
			{
				return _videoConfiguration;
			}

			set
			{
				// This check runs before any binding, so a rejected assignment leaves both the
				// device and the config unchanged.
				if (_isRunning)
					throw new InvalidOperationException("Cannot change config when capture is running.");
				Device binded = value.BindedDevice;
				// Reassigning a config that is already bound to this device passes. Only a
				// different bound device is rejected.
				if (binded != null && (object)binded != this)
					throw new InvalidOperationException("Config has been already binded to another device.");
				// The config is stored and bound before the native call, so if ConfigureVideo
				// returns false the exception is thrown with the assignment already recorded here.
				_videoConfiguration = value;
				value.BindedDevice = this;
				DShow.Device* device = _native;
				var config = _videoConfiguration.GetInstance();
				if (!NativeMethods.ConfigureVideo(device, config))
					throw new InvalidOperationException("Cannot set videoConfig.");
				GC.KeepAlive(this);
			}
		}

		private AudioConfig _audioConfiguration;

		public unsafe AudioConfig AudioConfiguration
		{
			get
			{
				return _audioConfiguration;
			}

			set
			{
				if (_isRunning)
					throw new InvalidOperationException("Cannot change config when capture is running.");
				Device binded = value.BindedDevice;
				if (binded != null && (object)binded != this)
					throw new InvalidOperationException("Config has been already binded to another device.");
				// As with video, the config is stored and bound before ConfigureAudio runs, and it
				// stays recorded if that call fails.
				_audioConfiguration = value;
				value.BindedDevice = this;
				DShow.Device* device = _native;
				var config = _audioConfiguration.GetInstance();
				if (!NativeMethods.ConfigureAudio(device, config))
					throw new InvalidOperationException("Cannot set audioConfig.");
				GC.KeepAlive(this);
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool ConnectFilters()
		{
			var result = NativeMethods.IsDeviceRunning(_native);
			GC.KeepAlive(this);
			return result;
		}

		public unsafe void Start()
		{
			if (!_isRunning)
			{
				// Either configuration is enough. Only when both are null does Start throw.
				if (_audioConfiguration == null && _videoConfiguration == null)
					throw new InvalidOperationException("Cannot start without any configurations set.");
				// Any status other than the two checked falls through, and the device is marked
				// running.
				var status = NativeMethods.QueryDeviceStatus(_native);
				if (status == DShow.Result.DEVICE_IN_USE)
					throw new global::System.IO.IOException("Device is in use.");
				if (status == DShow.Result.FAILED_OPEN)
					throw new global::System.UnauthorizedAccessException("Error when opening capture device.");
				_isRunning = true;
			}
		}

		public unsafe void Stop()
		{
			// Calls the native stop even when the device is not running, and always clears the
			// flag.
			NativeMethods.StopDevice(_native);
			_isRunning = false;
		}

		public unsafe void OpenDialog(IntPtr hwnd, DialogType type)
		{
			DShow.Device* device = _native;
			// hwnd becomes the parent window pointer for the native dialog. The DialogType cast
			// maps enum members by their numeric values.
			void* parentWindow = hwnd.ToPointer();
			NativeMethods.ShowDialog(device, parentWindow, (DShow.DialogType)type);
			GC.KeepAlive(this);
		}
	}
}
