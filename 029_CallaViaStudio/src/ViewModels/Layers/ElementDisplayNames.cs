using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.ViewModels.Layers;

/// <summary>
/// Resolves what a scene element is called: its user-assigned
/// <see cref="SceneElement.Name"/> if set, otherwise a content-derived name —
/// a text element's own text, a camera's device name — and only then a
/// localised type-plus-ordinal fallback.
/// </summary>
public static class ElementDisplayNames
{
   /// <summary>Max characters of content taken for a content-derived name.</summary>
   public const int ContentNameLength = 48;

   /// <summary>
   /// The localised human-readable type name of an element type.
   /// </summary>
   public static string TypeName(ElementType type)
      => LocalizationManager.Instance.Get($"ElementTypeName_{type}");

   /// <summary>
   /// A name taken from the element's own content: a text element's text, a
   /// camera's device friendly name — first line only, trimmed and capped at
   /// <see cref="ContentNameLength"/> characters. <see langword="null"/> when
   /// the element has no usable content. The caller owns any fallback.
   /// </summary>
   public static string? ContentName(SceneElement element)
   {
      ArgumentNullException.ThrowIfNull(element);

      // Only text and camera elements have content names. Every other type falls back to the type
      // name.
      string? content = element.Properties switch
      {
         TextProperties text                 => text.Text,
         Domain.Elements.CameraProperties camera => camera.FriendlyName,
         _                                   => null
      };
      if (string.IsNullOrWhiteSpace(content))
         return null;

      // At most one line per element.
      var span = content.AsSpan().Trim();
      // Only the first line is used. For example, "Title\nBody" gives "Title".
      int newLine = span.IndexOfAny('\r', '\n');
      if (newLine >= 0)
         span = span[..newLine].TrimEnd();
      // Happens when the first line is blank after trimming, as in "\n\nBody" once leading
      // whitespace is removed.
      if (span.IsEmpty)
         return null;

      // Longer text is cut at 48 characters, trailing spaces are removed and an ellipsis is added.
      // For example, 60 characters give 48 or fewer plus "…".
      return span.Length <= ContentNameLength
         ? span.ToString()
         : $"{span[..ContentNameLength].TrimEnd()}{"…"}";
   }

   /// <summary>
   /// The display name for <paramref name="element"/>: its user-assigned name
   /// if set, otherwise a content-derived name, otherwise
   /// "<see cref="TypeName">Type</see> N" where N is its 1-based index among
   /// same-typed elements (<paramref name="typeOrdinal"/>).
   /// </summary>
   public static string Resolve(SceneElement element, int typeOrdinal)
   {
      ArgumentNullException.ThrowIfNull(element);
      // A non-null Name wins even when it is empty. The ordinal is floored at 1, so 0 or a
      // negative value shows as "Type 1".
      return element.Name ?? ContentName(element) ?? $"{TypeName(element.Type)} {Math.Max(1, typeOrdinal)}";
   }

   /// <summary>
   /// 1-based ordinal of each element among same-typed elements in list order,
   /// keyed by reference — backs the "Type N" fallback name.
   /// </summary>
   public static Dictionary<SceneElement, int> TypeOrdinals(IReadOnlyList<SceneElement> elements)
   {
      ArgumentNullException.ThrowIfNull(elements);

      var counts = new Dictionary<ElementType, int>();
      // Keyed by reference so that elements which compare equal still get separate ordinals.
      var ordinals = new Dictionary<SceneElement, int>(elements.Count,
         ReferenceEqualityComparer.Instance);
      foreach (SceneElement element in elements)
      {
         counts.TryGetValue(element.Type, out int typeOrdinal);
         // Counting runs per type, so for the list text, camera, text the ordinals are 1, 1, 2. A
         // repeated element keeps its last ordinal.
         counts[element.Type] = typeOrdinal = typeOrdinal + 1;
         ordinals[element] = typeOrdinal;
      }

      return ordinals;
   }
}
