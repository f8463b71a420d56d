/*
 * Owns a native video info pointer and on dispose frees its 48-byte block without calling any
 * native destructor. The field is nulled after freeing, so a second Dispose does nothing.
 * GetInstance hands out the raw pointer, which is null once the object is disposed.
 */
using System;
using System.Runtime.InteropServices;

namespace NetLibDirectshowCapture
{
	public class VideoInfoHandle : IDisposable
	{
		private protected unsafe DShow.VideoInfo* _native;

		#region Generated constructors and destructors

		private void FinalizeNative()
		{
			DestructNative();
		}

		private unsafe void DestructNative()
		{
			if (_native != null)
			{
				NativeMethods.@delete(_native, 48ul);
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

		internal unsafe DShow.VideoInfo* GetInstance()
		{
			return _native;
		}

		#endregion
	}
}
