/*
 * Allocates an 8-byte native block, passes it with the InitGraph choice to
 * NativeMethods.InitializeGraph and keeps the returned pointer. DestructNative nulls the field
 * before calling DestroyDevice and freeing the block, so a repeated or re-entrant disposal sees
 * null and skips both steps.
 */
using System;
using System.Runtime.InteropServices;

namespace NetLibDirectshowCapture
{
	public partial class DeviceHandle : IDisposable
	{
		private protected unsafe DShow.Device* _native;

		#region Generated constructors and destructors

		protected unsafe DeviceHandle(DShow.InitGraph init)
		{
			_native = NativeMethods.InitializeGraph((DShow.Device*)NativeMethods.@new(8ul), init);
		}

		private void FinalizeNative()
		{
			DestructNative();
		}

		private unsafe void DestructNative()
		{
			if (_native != null)
			{
				DShow.Device* device = _native;
				_native = null;
				NativeMethods.DestroyDevice(device);
				NativeMethods.@delete(device, 8ul);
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

			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		#endregion
	}
}
