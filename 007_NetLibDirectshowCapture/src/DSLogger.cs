namespace NetLibDirectshowCapture
{
	public static class DSLogger
	{
		private static DSNativeLoggerCallBackDelegate _nativeCallBack;

		private static LogCallBackDelegate _callBack;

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
