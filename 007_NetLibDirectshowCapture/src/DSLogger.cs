namespace NetLibDirectshowCapture
{
	public static class DSLogger
	{
		private static DSNativeLoggerCallBackDelegate _nativeCallBack;

		private static LogCallBackDelegate _callBack;

		/// <summary>
		/// Receives the native library's log entries; setting it registers the native callback.
		/// </summary>
		public static unsafe LogCallBackDelegate CallBack
		{
			get => _callBack;
			set
			{
				_callBack = value;
				// Kept in a static field so the function pointer stays valid.
				_nativeCallBack ??= native_logger;
				NativeMethods.SetLogCallback(System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(_nativeCallBack), null);
			}
		}

		private static unsafe void native_logger(DShow.LogType type, char* msg, void* param)
		{
			// With no callback registered, native messages are dropped without being converted.
			if (_callBack != null)
			{
				// Copies the message into a managed string. The type is cast by value, so LogType
				// must match DShow.LogType numbering.
				var message = new string(msg);
				_callBack((LogType)type, message);
			}
		}
	}
}
