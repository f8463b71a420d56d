/*
 * Holds an ordered list of filters and a dirty flag, both guarded by one lock object. Each mutator
 * sets the flag, even when nothing changes; a caller checks FilterGraphNeedsUpdate, rebuilds from
 * GetFilterDescription, then may set the flag back to false. Filters are joined in insertion
 * order.
 */
using System.Collections.Generic;
using System.Text;

namespace CallaVia.Studio.Camera.Filters;

/// <summary>
/// 滤镜管理器 - 管理滤镜链
///
/// 线程安全地维护滤镜列表，并把各滤镜的字符串拼接成 FFmpeg 滤镜链描述；
/// 没有滤镜时返回基础滤镜（默认 "null"）。
/// </summary>
public class FilterManager
{
    /// <summary>
    /// Replaces the string returned when no filter yields text, and marks the graph dirty.
    /// </summary>
    public void SetBaseFilter(string filter)
    {
        lock (locker)
        {
            this.baseFilter = filter;
            this.filterGraphNeedsUpdate = true;
        }
    }

    /// <summary>是否有滤镜</summary>
    public bool HasFilters
    {
        get
        {
            lock (this.locker)
            {
                return this.filters.Count > 0;
            }
        }
    }

    /// <summary>滤镜图需要更新</summary>
    public bool FilterGraphNeedsUpdate
    {
        get
        {
            lock (this.locker)
            {
                return this.filterGraphNeedsUpdate;
            }
        }
        set
        {
            lock (this.locker)
            {
                this.filterGraphNeedsUpdate = value;
            }
        }
    }

    /// <summary>添加滤镜</summary>
    public void AddFilter(Filter filter)
    {
        lock (this.locker)
        {
            this.filters.Add(filter);
            this.filterGraphNeedsUpdate = true;
        }
    }

    /// <summary>移除滤镜</summary>
    public void RemoveFilter(Filter filter)
    {
        lock (this.locker)
        {
            // Only the first matching entry is removed; a filter not in the list leaves it
            // unchanged, yet the flag is still set.
            this.filters.Remove(filter);
            this.filterGraphNeedsUpdate = true;
        }
    }

    /// <summary>清除全部滤镜</summary>
    public void ClearFilters()
    {
        lock (this.locker)
        {
            this.filters.Clear();
            this.filterGraphNeedsUpdate = true;
        }
    }

    /// <summary>获取滤镜链描述</summary>
    public string GetFilterDescription()
    {
        lock (this.locker)
        {
            if (this.filters.Count == 0)
                return this.baseFilter;

            var parts = new List<string>();
            foreach (var filter in this.filters)
            {
                var s = filter.GetFilterString();
                if (!string.IsNullOrEmpty(s))
                    parts.Add(s);
            }
            // Reached when every filter returned an empty string, such as a list holding only
            // ColorKeyFilter or LumaKeyFilter instances.
            if (parts.Count == 0)
                return this.baseFilter;

            var sb = new StringBuilder();
            // With parts "eq=..." and "hflip" the result is "eq=...,hflip"; a single part gets no
            // trailing comma.
            for (int i = 0; i < parts.Count; i++)
            {
                var filterString = parts[i];
                sb.Append(filterString);

                // A full graph joined with ';' ends in an unlabelled output, so the comma chains
                // it into the next filter too; empty strings from the GPU key filters are skipped.
                if (i < parts.Count - 1)
                    sb.Append(',');
            }

            return sb.ToString();
        }
    }

    public List<Filter> filters = new List<Filter>();
    /// <summary>
    /// Starts true so the first check asks for an initial graph build.
    /// </summary>
    private bool filterGraphNeedsUpdate = true;
    private readonly object locker = new object();
    private string baseFilter = "null";
}
