using System;

namespace NetLibDirectshowCapture
{
	public class Config : ConfigHandle, IConfig
	{
		public virtual unsafe String Name
		{
			get
			{
				// Copies the native wide string into a managed string, so the result outlives the
				// handle.
				var name = new string(Module1.WideStringData((std.WideString*)_native));
				GC.KeepAlive(this);
				return name;
			}
		}

		public Config()
		{
		}
	}
}
