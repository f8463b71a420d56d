/*
 * Wraps a native device identifier and exposes its Name and Path as the first and second wide
 * strings of the native object. The pointer constructor hands ownership to the handle base.
 */
using System;

namespace NetLibDirectshowCapture
{
	public class DeviceId : DeviceIdHandle, IDeviceId
	{
		public unsafe DeviceId(DShow.DeviceId* other) : base(other)
		{
		}

		public DeviceId()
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
