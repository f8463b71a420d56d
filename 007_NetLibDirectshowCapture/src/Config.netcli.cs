/*
 * Managed view of a native config. Name and Path are the first two wide strings of the native
 * object, and UseDefaultConfig is a field of the same object.
 */
using System;

namespace NetLibDirectshowCapture
{
	public class Config : ConfigHandle, IConfig
	{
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
			// Path sits one WideString past Name, so pointer arithmetic on the WideString type
			// finds it.
			get => new string(NativeMethods.WideStringData((std.WideString*)_native + 1));
			set => NativeMethods.SetWideString((std.WideString*)_native + 1, value);
		}

		public unsafe bool UseDefaultConfig
		{
			get => _native->UseDefaultConfig;
			set => _native->UseDefaultConfig = value;
		}

		public Config()
		{
		}
	}
}
