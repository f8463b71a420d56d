/*
 * Reads and writes MinChannels as the first int of the native audio info.
 */
namespace NetLibDirectshowCapture
{
	public class AudioInfo : AudioInfoHandle
	{
		public unsafe int MinChannels
		{
			get
			{
				return *(int*)_native;
			}

			set
			{
				*(int*)_native = value;
			}
		}
	}
}
