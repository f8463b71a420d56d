using System.Drawing;

namespace CallaVia.Studio.Camera.Windows.Interop;

public class Monitor
{
    /// <summary>
    /// 显示ID
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// 显示名称
    /// </summary>
    public string FriendlyName { get; set; }

    /// <summary>
    /// 显示硬件路径
    /// </summary>
    public string Path { get; set; }

    /// <summary>
    /// 显示坐标区域
    /// </summary>
    public Rectangle Rect { get; set; }

    /// <summary>
    /// 是否主显示器
    /// </summary>
    public bool Primary { get; set; }

    public Monitor()
    {
        // The three strings start empty rather than null, so callers can read them before they are
        // filled in.
        FriendlyName = Path = Name = string.Empty;
    }
}
