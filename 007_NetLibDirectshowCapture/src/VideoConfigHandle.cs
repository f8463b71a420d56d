/*
 * Allocates a 232-byte native block and constructs a native video config in it through
 * new_VideoConfig, keeping the returned pointer. Disposal runs delete_VideoConfig, frees the same
 * 232 bytes and nulls the field, so a second Dispose does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace NetLibDirectshowCapture
{
	public class VideoConfigHandle : IDisposable
	{
		private protected unsafe DShow.VideoConfig* _native;

		#region Generated constructors and destructors

		public unsafe VideoConfigHandle()
		{
			_native = NativeMethods.new_VideoConfig((DShow.VideoConfig*)NativeMethods.@new(232ul));
		}

		private void FinalizeNative()
		{
			DestructNative();
		}

		private unsafe void DestructNative()
		{
			if (_native != null)
			{
				DShow.VideoConfig* config = _native;
				NativeMethods.delete_VideoConfig(config);
				NativeMethods.@delete(config, 232ul);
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

			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		#endregion

		#region Marshal

		/// <summary>
		/// Used by Device.VideoConfiguration to pass the config to NativeMethods.ConfigureVideo. It
		/// returns null after disposal.
		/// </summary>
		internal unsafe DShow.VideoConfig* GetInstance()
		{
			return _native;
		}

		#endregion
	}
}
