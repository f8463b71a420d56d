using CallaVia.Studio.Camera;
using CallaVia.Studio.Domain.Input;
using Monitor = CallaVia.Studio.Camera.Monitor;

namespace CallaVia.Studio.Services;

/// <summary>
/// 应用层触屏校准契约：ViewModel / 重连流程经此读写用户级校准文件、
/// 应用命中转换与本地 revocation。薄触点二：唯一入口 + 关键不变量内建于
/// ApplyCalibration（追踪输入只在工作区 SetLocalTransform 一处应用；
/// 指针直映射绕过此服务，见 TouchTrackingEngine 追踪路径 guard）。
/// </summary>
public interface ITouchCalibrationService
{
    /// <summary>该源是否支持工作区本地校准（支持 = 触控校准控件对 enabled 源可见）。</summary>
    bool IsAvailable { get; }

    /// <summary>会话生效转换（未校准/撤销 = identity）。Result 只承载校准数据。</summary>
    ICalibrationTransform CurrentTransform { get; }

    /// <summary>校准 UI 展示列表（汇总门：单路也走校准流程）。</summary>
    List<Monitor> GetMonitors();

    /// <summary>
    /// 用户改动（完成 Calibration 或 Reset）后的统一处置：
    /// 空数据 → Revoke_Calibration（event(null) + Calibration_Revocation_Notice）；
    /// 否则 轨迹 1：持久化优先（失败不应用、保留会话 + Persistence_Notice），
    /// 持久化成功后 → 运行时状态 1 + event(transform)。
    /// </summary>
    void ApplyCalibration(CalibrationData data, AppSettings settings);

    /// <summary>加载当前设置中的用户级校准（无 → null）。reconnect identity 下先 Revoke。</summary>
    ICalibrationTransform? LoadCalibration(AppSettings settings, CalibrationSurfaceDescriptor currentSurface);

    /// <summary>本地 revocation：清响应 transform、event(null)、发 Calibration_Revocation_Notice。</summary>
    void RevokeCalibration();

    /// <summary>
    /// Hardware_Reset：仅对真实 touch 设备生效（permittedIn 含 a 且为 touch 类型）。
    /// 先持久化移除当前 identity 校准项（失败不执行 reset，保留会话 + Persistence_Notice），
    /// 再 ResetAsync；后续照常 Revoke_Calibration。
    /// </summary>
    Task<CalibrationResetResult> ResetAsync(Monitor monitor, AppSettings settings, CancellationToken cancellationToken = default);

    /// <summary>会话转换真正改变时触发（含 Revocation 触发的 transform → null；不对等价关联 transform 触发）。</summary>
    event Action<ICalibrationTransform?>? CalibrationChanged;
}
