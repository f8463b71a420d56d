/*
 * Pairs the culture setter with a CurrentLanguage getter, alongside URL and folder opening.
 */
namespace CallaVia.Studio.Services;

/// <summary>
/// 跨平台系统服务：URL/文件夹打开，文化名设置。
/// </summary>
public interface ISystemService
{
    void OpenUrl(string url);
    void OpenFolder(string path);
    void SetLanguage(string culture);
    string CurrentLanguage { get; }
}
