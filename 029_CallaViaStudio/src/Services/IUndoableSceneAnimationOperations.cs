using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

/// <summary>
/// Add / Remove / Move / Change 关键帧命令的服务门面。
///
/// 每个方法都会：
///   1. 按需构造对应的 <see cref="Commands.IUndoRedoCommand"/>；
///   2. 通过 IUndoRedoManager 执行（这会触发
///      <c>_suppressFeedback/_isExecuting</c> 守卫和 HasUnsavedChanges 标脏）；
///   3. 底层场景变化会通过 <c>Scene.PropertyChanged</c> 等事件反馈，
///      画布和属性面板的现有订阅者会立即看到最新状态。
///
/// 设计原则：所有变更路径**必须**经过本接口；禁止直接调用
/// <c>AnimationTrack.AddKeyFrame</c> / <c>RemoveKeyFrameAt</c> / 
/// <c>Scene.Animations.Add</c> / <c>Scene.MasterTrigger</c> 等
/// mutation 原语（项目级约束，架构测试强制）。
///
/// 返回值约定：add/move 操作返回命令完成后的确切 keyframe index，
/// 便于调用方在 UI 上保持"新生成的关键帧"指针稳定。
/// </summary>
public interface IUndoableSceneAnimationOperations
{
    /// <summary>
    /// 添加一个关键帧到指定属性轨道（属性轨道不存在时自动创建），
    /// 返回命令完成后生成的关键帧 index。
    /// 若值写回（<see cref="IRecordingContext.RecordExternalChange"/>）里的目标元素已离开场景，
    /// 抛 <see cref="RecordingTargetMissingException"/>——命令记录失败，Redo 不会留下未入栈的改动。
    /// </summary>
    int AddKeyFrame<T>(Scene scene, AnimationEntry entry, string propertyPath, KeyFrame<T> keyFrame);

    /// <summary>
    /// 按 index 移除关键帧；移除后若该属性轨道变为零关键帧，把整条属性时间线
    /// 也删掉（避免遗留孤儿 PP 轨道）。
    /// </summary>
    void RemoveKeyFrame(Scene scene, AnimationEntry entry, string propertyPath, int index, Type valueType);

    /// <summary>
    /// 改变关键帧的绝对时间，返回命令完成后的新 index（可能因重排发生变化）。
    /// </summary>
    int MoveKeyFrame(Scene scene, AnimationEntry entry, string propertyPath, int index,
                     TimeSpan newKeyTime, Type valueType);

    /// <summary>修改指定关键帧的值。</summary>
    void ChangeKeyFrameValue<T>(Scene scene, AnimationEntry entry, string propertyPath, int index, T newValue);

    /// <summary>修改关键帧的 easing segment。</summary>
    void ChangeKeyFrameEasing(Scene scene, AnimationEntry entry, string propertyPath, int index,
                              IEasing? newEasing, Type valueType);

    /// <summary>
    /// 一次性**修改**贝塞尔句柄（撤销栈只存一条命令：移动关键帧和切换线性段
    /// 也会改动句柄，它们的处理各自一次修改）。句柄的镜像在这里做不到：工厂返回小数，
    /// 镜像还原一次会漏掉一个浮点 ulp，Undo 就不是精确逆操作。
    /// </summary>
    void ChangeKeyFrameBezier(Scene scene, AnimationEntry entry, string propertyPath, int index,
                              BezierHandles? handles, Type valueType);

    /// <summary>删除属性时间线。</summary>
    void RemoveTimeline(Scene scene, AnimationEntry entry, string propertyPath, Type valueType);

    /// <summary>添加主时间线触发条件，返回实际插入位置。</summary>
    int AddMasterTrigger(Scene scene, MasterTrigger trigger);

    /// <summary>删除主时间线触发条件。</summary>
    void RemoveMasterTrigger(Scene scene, int index);

    /// <summary>修改主时间线时长。</summary>
    void ChangeMasterDuration(Scene scene, TimeSpan newDuration);

    /// <summary>修改主时间线自动循环设置。</summary>
    void ChangeMasterAutoLoop(Scene scene, bool autoLoop);

    /// <summary>把当前场景可动画元素同步到选中元素，返回是否发生变更。</summary>
    bool SynchronizeSelectedAnimations(Scene scene, IReadOnlyCollection<string> selectedElementIds);

    // ──────────── 拖拽会话（不可撤销，落在一条 Batch 里） ────────────

    /// <summary>
    /// 开始一次关键帧拖拽会话：返回的句柄锁定 (entry, propertyPath)，
    /// 拖拽中直接改场景（移动不写预览层），Dispose 内部提交一批命令。
    /// </summary>
    IDisposable BeginKeyFrameDrag<T>(Scene scene, AnimationEntry entry, string propertyPath);

    /// <summary>
    /// 贝塞尔手柄拖拽会话（句柄只挂在时间导轨的曲线上，没有快捷格，
    /// 因而绝不能出现没有撤销记录的改动）。</summary>
    IDisposable BeginBezierDrag<T>(Scene scene, AnimationEntry entry, string propertyPath, int keyFrameIndex);

    // ──────────── 批量命令（例如预设、复制粘贴、select-all） ────────────

    /// <summary>
    /// 把一段已经执行的操作打包成一条撤销命令。Dispose 时才推入撤销栈。
    /// 批内修改直接落在场景对象上，批量登记时不再执行选择器。
    /// </summary>
    IDisposable BeginBatch(Scene scene, string description);
}
