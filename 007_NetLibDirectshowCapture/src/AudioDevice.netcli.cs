/*
 * Wraps a native audio device entry and exposes its Name and Path as the first and second wide
 * strings of the native object. The pointer constructor passes ownership to the handle base, which
 * frees the object on dispose.
 */
using System;

namespace NetLibDirectshowCapture
{
	public class AudioDevice : AudioDeviceHandle, IDeviceId
	{
		public unsafe AudioDevice(DShow.AudioDevice* other) : base(other)
		{
		}

		public AudioDevice()
		{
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
	}
}
