/*
 * Holds and frees a native audio device pointer. The parameterless constructor leaves the pointer
 * null, so disposal does nothing. The pointer constructor adopts the object, and DestructNative
 * deletes it through NativeMethods.DeleteAudioDevice and nulls the field, so repeated disposal
 * skips the delete.
 */
using System;
using System.Runtime.InteropServices;

namespace NetLibDirectshowCapture
{
	public partial class AudioDeviceHandle : IDisposable
	{
		private protected unsafe DShow.AudioDevice* _native;

		#region Generated constructors and destructors

		public AudioDeviceHandle()
		{
		}

		/// <summary>Takes ownership of the native object.</summary>
		public unsafe AudioDeviceHandle(DShow.AudioDevice* native)
		{
			_native = native;
		}

		private void FinalizeNative()
		{
			DestructNative();
		}

		private unsafe void DestructNative()
		{
			if (_native != null)
			{
				NativeMethods.DeleteAudioDevice(_native, 1u);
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

	}
}
