/*
 * Carries one captured video frame to event handlers: its VideoConfig, a pointer to the frame
 * bytes with their length, the start and stop times, and a rotation value. Each property is a
 * plain get/set over its own backing field.
 */
using System;

namespace NetLibDirectshowCapture
{
	public class VideoCapturedEventArgs : EventArgs
	{
		private VideoConfig _Config;

		private IntPtr _Ptr;

		private int _Length;

		private long _StartTime;

		private long _StopTime;

		private int _Rotation;

		public VideoConfig Config
		{
			get
			{
				return this._Config;
			}
			set
			{
				this._Config=value;
			}
		}

		public IntPtr Ptr
		{
			get
			{
				return this._Ptr;
			}
			set
			{
				this._Ptr=value;
			}
		}

		public int Length
		{
			get
			{
				return this._Length;
			}
			set
			{
				this._Length=value;
			}
		}

		public long StartTime
		{
			get
			{
				return this._StartTime;
			}
			set
			{
				this._StartTime=value;
			}
		}

		public long StopTime
		{
			get
			{
				return this._StopTime;
			}
			set
			{
				this._StopTime=value;
			}
		}

		public int Rotation
		{
			get
			{
				return this._Rotation;
			}
			set
			{
				this._Rotation=value;
			}
		}

		/// <summary>
		/// VideoConfig.native_video_handler calls this once per native frame, passing the frame's
		/// data pointer unchanged and its size already cast to int as arrSize.
		/// </summary>
		public VideoCapturedEventArgs(VideoConfig config,IntPtr ptr,int arrSize,long start,long stop,int rotation)
		{
			this.Config=config;
			Ptr = (ptr);
			Length = (arrSize);
			StartTime = (start);
			StopTime = (stop);
			Rotation = (rotation);
		}
	}
}
