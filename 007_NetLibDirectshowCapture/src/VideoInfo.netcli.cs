/*
 * Reads and writes MinCx as the first int of the native video info.
 */
namespace NetLibDirectshowCapture
{
	public class VideoInfo : VideoInfoHandle
	{
		public unsafe int MinCx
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
