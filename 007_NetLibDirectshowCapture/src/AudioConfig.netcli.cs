/*
 * Exposes a native audio capture configuration to managed code and raises OnAudioCaptured for
 * captured buffers. Name and Path read and write two wide strings at the start of the native
 * object, and UseDefaultConfig reads a flag in the same memory. A Device records itself in
 * BindedDevice when the config is assigned to it.
 */
using System;
using System.Runtime.CompilerServices;

namespace NetLibDirectshowCapture
{
	public class AudioConfig : AudioConfigHandle, IConfig
	{
		private AudioProc _audioProc;

		/// <summary>
		/// Set by Device.AudioConfiguration. That setter rejects this config if a different Device
		/// is already stored here.
		/// </summary>
		internal Device BindedDevice;

		private AudioCapturedEventHandler _onAudioCaptured;

		public event AudioCapturedEventHandler OnAudioCaptured
		{
			// Synchronized locks on this instance, so concurrent subscribe and unsubscribe calls
			// cannot overwrite each other's combined delegate.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				_onAudioCaptured = (AudioCapturedEventHandler)Delegate.Combine(_onAudioCaptured, value);
				GC.KeepAlive(this);
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_onAudioCaptured = (AudioCapturedEventHandler)Delegate.Remove(_onAudioCaptured, value);
				GC.KeepAlive(this);
			}
		}

		[SpecialName]
		protected void raise_OnAudioCaptured(object source, AudioCapturedEventArgs args)
		{
			// The handler is copied to a local before the null check, so a concurrent remove
			// cannot null it between the test and the call.
			var evt = _onAudioCaptured;
			if (evt != null)
				evt(source, args);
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
			// Path is the second wide string, one WideString past Name in the native layout.
			get => new string(NativeMethods.WideStringData((std.WideString*)_native + 1));
			set => NativeMethods.SetWideString((std.WideString*)_native + 1, value);
		}

		public unsafe bool UseDefaultConfig
		{
			// Reads the flag by treating the native audio config as a DShow.Config, so both
			// layouts must share their leading fields.
			get => ((DShow.Config*)_native)->UseDefaultConfig;
			set => ((DShow.Config*)_native)->UseDefaultConfig = value;
		}

		public delegate void AudioCapturedEventHandler(object source, AudioCapturedEventArgs args);

		private unsafe delegate void AudioProc(DShow.AudioConfig* config, byte* data, ulong size, long startTime, long stopTime);
	}
}
