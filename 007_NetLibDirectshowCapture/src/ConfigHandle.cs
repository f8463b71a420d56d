/*
 * Holds a native config pointer and releases it with NativeMethods.DeleteConfig on dispose. It
 * then nulls the pointer, so later disposal calls skip the delete.
 */
using System;
using System.Runtime.InteropServices;

namespace NetLibDirectshowCapture
{
	public partial class ConfigHandle : IDisposable
	{
		private protected unsafe DShow.Config* _native;

		#region Generated constructors and destructors

		private void FinalizeNative()
		{
			DestructNative();
		}

		private unsafe void DestructNative()
		{
			if (_native != null)
			{
				NativeMethods.DeleteConfig(_native, 1u);
				_native = null;
			}
			GC.KeepAlive(this);
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				DestructNative();

			}
			else
			{
				FinalizeNative();
			}
		}

		public void Dispose()
		{
			Dispose(true);

			// Tells the runtime not to finalize an object whose native memory is already released.
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		#endregion

	}
}
