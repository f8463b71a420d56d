using System;
using System.Runtime.InteropServices;

namespace NewTek.NDI
{
    /// <summary>
    /// Simple UTF* string converter functionality to/from native encoded strings
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static class UTF
    {
        /// <summary>
        /// Convert the supplied UTF8 encoded native memory string into a C# managed String.
        /// </summary>
        /// <param name="nativeUtf8">A byte-by-byte (UTF) string in native memory, terminated by a nul character.</param>
        /// <param name="length">The maximum length in bytes. If not supplied, scanning proceeds until a nul is found.</param>
        /// <returns>A managed string</returns>
        public static string Utf8ToString(IntPtr nativeUtf8, uint? length = null)
        {
            // A null pointer yields an empty string, never null.
            if (nativeUtf8 == IntPtr.Zero)
                return string.Empty;

            uint cnt = 0;

            // this guarantees proper/matching encoding to native,
            // vs. using Marshal.PtrToStringUTF8
            if (length.HasValue)
                cnt = length.Value;
            else
                while (Marshal.ReadByte(nativeUtf8, (int)cnt) != 0)
                    cnt++;

            byte[] buffer = new byte[cnt];

            Marshal.Copy(nativeUtf8, buffer, 0, buffer.Length);

            return System.Text.Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// Convert the supplied managed string to its native-memory UTF8 equivalent.
        /// </summary>
        /// <param name="managedString">The managed string to convert</param>
        /// <returns>An IntPtr to the native-memory encoded string</returns>
        public static IntPtr StringToUtf8(string managedString)
        {
            // alloc
            var utf8Length = System.Text.Encoding.UTF8.GetByteCount(managedString);
            // The extra byte stays zero and acts as the nul terminator; "héllo" takes 6 UTF-8
            // bytes, so 7 are allocated.
            byte[] buffer = new byte[utf8Length + 1];  // null

            // convert
            System.Text.Encoding.UTF8.GetBytes(managedString,
                0, managedString.Length, buffer, 0);

            // alloc in native mem, copy
            IntPtr nativeUtf8 = Marshal.AllocHGlobal(buffer.Length);
            Marshal.Copy(buffer, 0, nativeUtf8, buffer.Length);

            return nativeUtf8;
        }

        /// <summary>
        /// Convert the supplied managed string to its native-memory UTF8 equivalent.
        /// </summary>
        /// <param name="managedString">The managed string to convert</param>
        /// <param name="utf8Length">An int to receive the length in bytes</param>
        /// <returns>An IntPtr to the native-memory encoded string</returns>
        public static IntPtr StringToUtf8(string managedString, out int utf8Length)
        {
            // alloc
            utf8Length = System.Text.Encoding.UTF8.GetByteCount(managedString);
            byte[] buffer = new byte[utf8Length + 1];  // null

            // convert
            System.Text.Encoding.UTF8.GetBytes(managedString,
                0, managedString.Length, buffer, 0);

            // alloc in native mem, copy
            IntPtr nativeUtf8 = Marshal.AllocHGlobal(buffer.Length);
            Marshal.Copy(buffer, 0, nativeUtf8, buffer.Length);

            return nativeUtf8;
        }
    }
}
