namespace std
{
	/// <summary>A native wide string object (32 bytes); its text is read and assigned by the native library.</summary>
	public unsafe struct WideString
	{
		private fixed byte _storage[32];
	}
}
