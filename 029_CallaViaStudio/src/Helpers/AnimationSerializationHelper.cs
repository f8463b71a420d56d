/*
 * Converts an element's animation settings to and from a flat string-keyed dictionary of
 * animation_* entries, and moves those entries between that dictionary and slide elements that
 * support animation. ToProperties and ExtractFromElement write the entries. HasAnimationProperties
 * decides whether ApplyToElement runs, and ApplyToElement rebuilds the settings through
 * FromProperties. Reading accepts values stored as .NET primitives, as strings or as
 * System.Text.Json JsonElement values. When a key is missing or its value can't be read, that key
 * alone falls back to its own default.
 */
using System.Collections.Generic;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Interfaces;
using System.Text.Json;

namespace CallaVia.Studio.Helpers;

/// <summary>
/// 动画序列化辅助类
/// </summary>
public static class AnimationSerializationHelper
{
    /// <summary>
    /// 将动画元数据转换为序列化字典
    /// </summary>
    public static Dictionary<string, object> ToProperties(ElementAnimationMetadata animation)
    {
        // The animation type is stored by its enum name so FromProperties can parse it back; the
        // other values are stored boxed as they are.
        return new Dictionary<string, object>
        {
            ["animation_type"] = animation.AnimationType.ToString(),
            ["animation_duration"] = animation.Duration,
            ["animation_delay"] = animation.Delay,
            ["animation_enabled"] = animation.IsEnabled,
            ["animation_order"] = animation.Order
        };
    }

    /// <summary>
    /// 从序列化字典恢复动画元数据
    /// </summary>
    public static ElementAnimationMetadata FromProperties(Dictionary<string, object> properties)
    {
        // Defaults used for any missing or unreadable key are FadeIn, 300 ms, no delay, enabled
        // and order 0.
        var animationType = GetEnumProperty<ElementAnimationType>(properties, "animation_type", ElementAnimationType.FadeIn);
        var duration = GetIntProperty(properties, "animation_duration", 300);
        var delay = GetIntProperty(properties, "animation_delay", 0);
        var isEnabled = GetBoolProperty(properties, "animation_enabled", true);
        var order = GetIntProperty(properties, "animation_order", 0);

        return new ElementAnimationMetadata
        {
            AnimationType = animationType,
            Duration = duration,
            Delay = delay,
            IsEnabled = isEnabled,
            Order = order
        };
    }

    /// <summary>
    /// 检查属性字典是否包含动画信息
    /// </summary>
    public static bool HasAnimationProperties(Dictionary<string, object> properties)
    {
        // Only these three keys count, so a dictionary holding just animation_delay or
        // animation_order is treated as having no animation.
        return properties.ContainsKey("animation_type") ||
               properties.ContainsKey("animation_duration") ||
               properties.ContainsKey("animation_enabled");
    }

    /// <summary>
    /// 将动画属性应用到元素
    /// </summary>
    public static void ApplyToElement(ISlideElement element, Dictionary<string, object> properties)
    {
        // When the element can't animate or none of the checked keys is present, the element's
        // current settings are left unchanged.
        if (element is IAnimatableSlideElement animatableElement && HasAnimationProperties(properties))
        {
            animatableElement.AnimationMetadata = FromProperties(properties);
        }
    }

    /// <summary>
    /// 从元素提取动画属性
    /// </summary>
    public static void ExtractFromElement(ISlideElement element, Dictionary<string, object> properties)
    {
        if (element is IAnimatableSlideElement animatableElement)
        {
            // Entries are copied into the caller's dictionary, overwriting any existing
            // animation_* values and keeping all other keys.
            var animationProps = ToProperties(animatableElement.AnimationMetadata);
            foreach (var prop in animationProps)
            {
                properties[prop.Key] = prop.Value;
            }
        }
    }

    private static T GetEnumProperty<T>(Dictionary<string, object> properties, string key, T defaultValue) 
        where T : struct, System.Enum
    {
        if (properties.TryGetValue(key, out var value))
        {
            // Parsing ignores case; a JsonElement holding a string is read as that string, and
            // any other non-string value gives the default.
            if (value is JsonElement { ValueKind: JsonValueKind.String } jsonElement)
                value = jsonElement.GetString();
            // A name written by ToProperties, such as "FadeIn", round-trips here in any letter
            // case; an unrecognised name gives the default.
            if (value is string strValue && System.Enum.TryParse<T>(strValue, true, out var result))
                return result;
        }
        return defaultValue;
    }

    /// <summary>
    /// 获取 int 类型属性值，兼容 System.Text.Json 的 JsonElement 和 .NET 原生类型
    /// </summary>
    private static int GetIntProperty(Dictionary<string, object> properties, string key, int defaultValue)
    {
        if (properties.TryGetValue(key, out var value))
        {
            // A double is truncated toward zero, so 300.9 becomes 300. A JsonElement number with a
            // fraction, such as 300.5, fails TryGetInt32 and gives the default. Other boxed types,
            // such as long, also give the default.
            return value switch
            {
                int intValue => intValue,
                double doubleValue => (int)doubleValue,
                JsonElement jsonElement when jsonElement.TryGetInt32(out int fromJson) => fromJson,
                string strValue when int.TryParse(strValue, out int fromString) => fromString,
                _ => defaultValue
            };
        }
        return defaultValue;
    }

    /// <summary>
    /// 获取 bool 类型属性值，兼容 System.Text.Json 的 JsonElement 和 .NET 原生类型
    /// </summary>
    private static bool GetBoolProperty(Dictionary<string, object> properties, string key, bool defaultValue)
    {
        if (properties.TryGetValue(key, out var value))
        {
            // From a JsonElement only the JSON true and false tokens are read, so a JSON string
            // "true" gives the default; a plain .NET string is parsed by bool.TryParse, ignoring
            // case.
            return value switch
            {
                bool boolValue => boolValue,
                JsonElement { ValueKind: JsonValueKind.True } => true,
                JsonElement { ValueKind: JsonValueKind.False } => false,
                string strValue when bool.TryParse(strValue, out bool fromString) => fromString,
                _ => defaultValue
            };
        }
        return defaultValue;
    }
}
