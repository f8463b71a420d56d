/*
 * Holds disposable helpers for moving managed data into native memory. UnicodeStringHandle copies
 * a string into unmanaged memory with Marshal.StringToHGlobalUni, writes the address into a slot
 * the caller supplies, and frees the memory on dispose. NativeHandle frees one native buffer
 * through NativeMethods.NativeFree. marshal_context keeps objects in _clean_up_list and disposes
 * each disposable one when it is disposed itself.
 */
using System;
using System.Runtime.InteropServices;

namespace msclr.interop
{
	/// <summary>
	/// Owns one native buffer, which Dispose frees through NativeMethods.NativeFree.
	/// </summary>
	internal class NativeHandle : context_node_base, IDisposable
	{
		private unsafe sbyte* _ptr;

		#region Generated constructors and destructors

		private unsafe void DestructNative()
		{
			NativeMethods.NativeFree(_ptr);
			GC.KeepAlive(this);
		}

		private unsafe void FinalizeNative()
		{
			NativeMethods.NativeFree(_ptr);
			GC.KeepAlive(this);
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				DestructNative();
				GC.KeepAlive(this);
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

	internal partial class UnicodeStringHandle : context_node_base, IDisposable
	{
		#region Generated constructors and destructors

		/// <summary>
		/// Writes the new buffer's address as a 64-bit value into *_to_object, so the caller's
		/// char* receives it. That pointer is valid only until this handle is disposed.
		/// </summary>
		public unsafe UnicodeStringHandle(char** _to_object, string _from_object)
		{
			var ip =Marshal.StringToHGlobalUni(_from_object);
			_ip = ip;
			*((long*)_to_object) = (long)_ip.ToPointer();
			GC.KeepAlive(this);
		}

		private void FinalizeNative()
		{
			FreeHGlobal();
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				FreeHGlobal();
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

		private void FreeHGlobal()
		{
			Marshal.FreeHGlobal(_ip);
			// Zeroing _ip means a later FreeHGlobal passes IntPtr.Zero, which Marshal.FreeHGlobal
			// ignores.
			_ip = IntPtr.Zero;
		}

		private IntPtr _ip;
	}

	internal class marshal_context : IDisposable
	{
		#region Generated constructors and destructors

		private void FinalizeNative()
		{
			// Entries are disposed in list order, and non-disposable ones are skipped. Items stay
			// in the list afterwards.
			foreach (var item in _clean_up_list)
			{
				var disposable = item as IDisposable;
				if (disposable != null)
					disposable.Dispose();
			}
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Cleanup runs only on explicit disposal. When disposing is false, nothing is
			// released.
			if (disposing)
			{
				FinalizeNative();
			}
		}

		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}

		internal readonly global::System.Collections.Generic.LinkedList<global::System.Object> _clean_up_list = new global::System.Collections.Generic.LinkedList<global::System.Object>();

		#endregion

	}
}
