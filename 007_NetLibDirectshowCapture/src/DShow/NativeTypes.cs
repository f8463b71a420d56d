using System.Runtime.InteropServices;
using NetLibDirectshowCapture;

namespace DShow
{
	// Declarations of the native capture library's types, as far as the wrappers reach into them.
	// Objects are only handled through pointers; the library allocates and frees them.

	public enum InitGraph
	{
		None,
		Build
	}

	public enum Result
	{
		SUCCESS,
		DEVICE_IN_USE,
		FAILED_OPEN
	}

	/// <summary>Same numbering as NetLibDirectshowCapture.DialogType.</summary>
	public enum DialogType
	{
		ConfigVideo,
		ConfigAudio,
		ConfigCrossbar,
		ConfigCrossbar2
	}

	/// <summary>Same numbering as NetLibDirectshowCapture.LogType.</summary>
	public enum LogType
	{
		Error,
		Warning,
		Info,
		Debug
	}

	public struct Device { }

	public struct VideoDevice { }

	public struct AudioDevice { }

	public struct VideoInfo { }

	public struct AudioInfo { }

	public struct AudioConfig { }

	/// <summary>Starts with the device name and path strings, as every device id does.</summary>
	public struct DeviceId { }

	[StructLayout(LayoutKind.Explicit, Size = 72)]
	public struct Config
	{
		[FieldOffset(64)] public bool UseDefaultConfig;
	}

	/// <summary>A Config followed by the frame and reactivation callbacks, then the video settings.</summary>
	[StructLayout(LayoutKind.Explicit, Size = 232)]
	public struct VideoConfig
	{
		[FieldOffset(200)] public int Cx;
		[FieldOffset(204)] public int CyAbs;
		[FieldOffset(208)] public bool CyFlip;
		[FieldOffset(216)] public long FrameInterval;
		[FieldOffset(224)] public VideoFormat InternalFormat;
		[FieldOffset(228)] public VideoFormat Format;
	}
}
