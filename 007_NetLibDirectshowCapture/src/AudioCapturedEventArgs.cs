/*
 * Carries one captured audio buffer to event handlers: the AudioConfig it came from, a pointer to
 * the sample bytes with their length, and the buffer's start and stop times. Each property is a
 * plain get/set over its own backing field, and the constructor fills all five.
 */
using System;

namespace NetLibDirectshowCapture
{
	public class AudioCapturedEventArgs : EventArgs
	{
		private AudioConfig _Config;

		private IntPtr _Ptr;

		private int _Length;

		private long _StartTime;

		private long _StopTime;

		public AudioConfig Config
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

		/// <summary>
		/// Stores ptr exactly as given, so Ptr refers to the caller's memory and not to a managed
		/// copy. arrSize becomes Length unchanged.
		/// </summary>
		public AudioCapturedEventArgs(AudioConfig config,IntPtr ptr,int arrSize,long start,long stop)
		{
			this.Config=config;
			Ptr = (ptr);
			Length = (arrSize);
			StartTime = (start);
			StopTime = (stop);
		}
	}
}
