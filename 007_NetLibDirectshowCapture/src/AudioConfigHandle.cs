/*
 * Owns the pointer to a native audio config and frees it on dispose. DestructNative runs
 * delete_AudioConfig, releases the 160-byte block and then nulls the pointer, so a second Dispose
 * skips the whole block.
 */
using System;
using System.Runtime.InteropServices;

namespace NetLibDirectshowCapture
{
	public class AudioConfigHandle : IDisposable
	{
		private protected unsafe DShow.AudioConfig* _native;

		#region Generated constructors and destructors

		private void FinalizeNative()
		{
			DestructNative();
		}

		private unsafe void DestructNative()
		{
			if (_native != null)
			{
				DShow.AudioConfig* config = _native;
				NativeMethods.delete_AudioConfig(config);
				NativeMethods.@delete(config, 160ul);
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
		/// Used by Device.AudioConfiguration to hand the config to NativeMethods.ConfigureAudio. It
		/// returns null after disposal.
		/// </summary>
		internal unsafe DShow.AudioConfig* GetInstance()
		{
			return _native;
		}

		#endregion
	}
}
