/*
 * Reads private fields of Avalonia's resource, style and theme objects through reflection, and
 * works out which Avalonia type implements a node's interface methods. Every reflection handle is
 * resolved once, on first use of the class, into one Metadata instance stored with a reason
 * string. If any member is missing or has another type, or the Avalonia assemblies are not exactly
 * 12.1.4, no instance is kept and every accessor throws NotSupportedException, so callers test
 * Available first. LookupKind and TryStylingParent match on the implementing method, so a subclass
 * that inherits an implementation is treated like its base.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;

using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

/// <summary>Read-only bridge over the private resource and style storage of Avalonia 12.1.4.</summary>
internal static class McpAvalonia12ResourceStorage {
  /// <summary>
  /// Filled by the static initializer. A null Reason means qualification succeeded; otherwise it
  /// holds one of the short codes from Qualify.
  /// </summary>
  private static readonly (Metadata? Metadata, string Reason) s_metadata = Qualify();
  internal static bool Available => s_metadata.Metadata != null;
  internal static string UnavailableReason => s_metadata.Reason;

  /// <summary>
  /// The field initializers run before the constructor body. A missing or retyped member therefore
  /// throws before the version check, and Qualify reports both cases with the same code.
  /// </summary>
  private sealed class Metadata {
    private const BindingFlags Fields = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
    internal readonly FieldInfo ElementResources = Field(typeof(StyledElement), "_resources", typeof(IResourceDictionary));
    internal readonly FieldInfo ElementStyles = Field(typeof(StyledElement), "_styles", typeof(Styles));
    internal readonly FieldInfo ApplicationResources = Field(typeof(Application), "_resources", typeof(IResourceDictionary));
    internal readonly FieldInfo ApplicationStyles = Field(typeof(Application), "_styles", typeof(Styles));
    internal readonly FieldInfo StylesResources = Field(typeof(Styles), "_resources", typeof(IResourceDictionary));
    internal readonly FieldInfo StylesChildren = Field(typeof(Styles), "_styles", typeof(AvaloniaList<IStyle>));
    internal readonly FieldInfo StyleResources = Field(typeof(StyleBase), "_resources", typeof(IResourceDictionary));
    /// <summary>
    /// StyleChildren is not public, so its type is looked up by name. Passing throwOnError raises
    /// TypeLoadException when it is absent, and Qualify catches that.
    /// </summary>
    internal readonly FieldInfo StyleChildren = Field(typeof(StyleBase), "_children", typeof(StyleBase).Assembly.GetType("Avalonia.Styling.StyleChildren", true)!);
    internal readonly FieldInfo ThemeBasis = Field(typeof(ControlTheme), "<BasedOn>k__BackingField", typeof(ControlTheme));
    internal readonly FieldInfo DictionaryEntries = Field(typeof(Avalonia.Controls.ResourceDictionary), "_inner", typeof(System.Collections.Generic.Dictionary<object, object>));
    internal readonly FieldInfo DictionaryMerged = Field(typeof(Avalonia.Controls.ResourceDictionary), "_mergedDictionaries", typeof(AvaloniaList<IResourceProvider>));
    internal readonly FieldInfo DictionaryThemes = Field(typeof(Avalonia.Controls.ResourceDictionary), "_themeDictionary", typeof(AvaloniaDictionary<ThemeVariant, IThemeVariantProvider>));
    /// <summary>
    /// Applied to the value read through DictionaryThemes to reach the plain dictionary inside the
    /// theme dictionary.
    /// </summary>
    internal readonly FieldInfo ThemeEntries = Field(typeof(AvaloniaDictionary<ThemeVariant, IThemeVariantProvider>), "_inner", typeof(System.Collections.Generic.Dictionary<ThemeVariant, IThemeVariantProvider>));
    internal readonly FieldInfo InheritanceParent = Field(typeof(AvaloniaObject), "_inheritanceParent", typeof(AvaloniaObject));
    internal readonly FieldInfo GlobalStyles = Field(typeof(TopLevel), "_globalStyles", typeof(IGlobalStyles));
    internal readonly FieldInfo LogicalParent = Field(typeof(StyledElement), "<Parent>k__BackingField", typeof(StyledElement));
    internal readonly FieldInfo ResourceIncludeLoaded = Field(typeof(ResourceInclude), "_loaded", typeof(IResourceDictionary));
    internal readonly FieldInfo ResourceIncludeLoading = Field(typeof(ResourceInclude), "_isLoading", typeof(bool));
    internal readonly FieldInfo StyleIncludeLoaded = Field(typeof(StyleInclude), "_loaded", typeof(IStyle[]));
    internal readonly FieldInfo StyleIncludeLoading = Field(typeof(StyleInclude), "_isLoading", typeof(bool));
    internal readonly FieldInfo FluentCompact = Field(typeof(FluentTheme), "_compactStyles", typeof(Avalonia.Controls.ResourceDictionary));
    internal readonly FieldInfo FluentDensity = Field(typeof(FluentTheme), "_densityStyle", typeof(DensityStyle));
    /// <summary>
    /// Each handle is the method that implements IResourceNode.TryGetResource for exactly that
    /// type. Lookup rejects a type that only inherits the method, so the eight handles have
    /// distinct declaring types.
    /// </summary>
    internal readonly MethodInfo DictionaryLookup = Lookup(typeof(Avalonia.Controls.ResourceDictionary));
    internal readonly MethodInfo ElementLookup = Lookup(typeof(StyledElement));
    internal readonly MethodInfo ApplicationLookup = Lookup(typeof(Application));
    internal readonly MethodInfo StylesLookup = Lookup(typeof(Styles));
    internal readonly MethodInfo StyleLookup = Lookup(typeof(StyleBase));
    internal readonly MethodInfo FluentLookup = Lookup(typeof(FluentTheme));
    internal readonly MethodInfo ResourceIncludeLookup = Lookup(typeof(ResourceInclude));
    internal readonly MethodInfo StyleIncludeLookup = Lookup(typeof(StyleInclude));
    /// <summary>
    /// Same scheme for IStyleHost.StylingParent; TryStylingParent uses these four handles.
    /// </summary>
    internal readonly MethodInfo ElementParent = Parent(typeof(StyledElement));
    internal readonly MethodInfo ApplicationParent = Parent(typeof(Application));
    internal readonly MethodInfo TopLevelParent = Parent(typeof(TopLevel));
    internal readonly MethodInfo PopupParent = Parent(typeof(PopupRoot));

    internal Metadata() {
      foreach (var owner in new[] { typeof(StyledElement), typeof(Application), typeof(ResourceInclude), typeof(FluentTheme) }) {
        var version = owner.Assembly.GetName().Version;
        // Major, minor and build must all match; revision is not checked. For example, an assembly
        // reporting 12.1.5 throws here, and Qualify reports framework-members-not-qualified.
        if (version is not { Major: 12, Minor: 1, Build: 4 })
          throw new NotSupportedException();
      }
    }
    /// <summary>
    /// Passes only an instance field declared directly on owner whose type is exactly the expected
    /// type; a base type or subtype of it fails.
    /// </summary>
    private static FieldInfo Field(Type owner, string name, Type type) { var value = owner.GetField(name, Fields); return value?.FieldType == type && !value.IsStatic ? value : throw new MissingFieldException(); }
    private static MethodInfo Lookup(Type type) { var value = InterfaceTarget(type, typeof(IResourceNode), "TryGetResource"); return value?.DeclaringType == type && value.ReturnType == typeof(bool) ? value : throw new MissingMethodException(); }
    private static MethodInfo Parent(Type type) { var value = InterfaceTarget(type, typeof(IStyleHost), "get_StylingParent"); return value?.DeclaringType == type && value.ReturnType == typeof(IStyleHost) ? value : throw new MissingMethodException(); }
  }

  /// <summary>
  /// Opaque covers any node whose TryGetResource implementation is not one of the eight known ones,
  /// including a subclass that overrides it.
  /// </summary>
  internal enum Kind { Opaque, Dictionary, StyledElement, Application, Styles, Style, Fluent, ResourceInclude, StyleInclude }
  /// <summary>
  /// Each handle has a different declaring type, so at most one test can succeed and their order
  /// does not change the result. A class derived from StyledElement that declares no TryGetResource
  /// of its own resolves to StyledElement's method and is reported as StyledElement.
  /// </summary>
  internal static Kind LookupKind(IResourceNode node) {
    var metadata = Required();
    var target = InterfaceTarget(node.GetType(), typeof(IResourceNode), "TryGetResource");
    if (Matches(target, metadata.DictionaryLookup)) return Kind.Dictionary;
    if (Matches(target, metadata.ElementLookup)) return Kind.StyledElement;
    if (Matches(target, metadata.ApplicationLookup)) return Kind.Application;
    if (Matches(target, metadata.StylesLookup)) return Kind.Styles;
    if (Matches(target, metadata.StyleLookup)) return Kind.Style;
    if (Matches(target, metadata.FluentLookup)) return Kind.Fluent;
    if (Matches(target, metadata.ResourceIncludeLookup)) return Kind.ResourceInclude;
    if (Matches(target, metadata.StyleIncludeLookup)) return Kind.StyleInclude;
    return Kind.Opaque;
  }

  internal static IResourceDictionary? HostResources(IResourceHost host) {
    var metadata = Required();
    // Hosts that are neither a styled element nor the application throw; the cast does not
    // allocate the resources object the public property would create lazily, so it is null until
    // first accessed.
    return host switch { StyledElement => (IResourceDictionary?)metadata.ElementResources.GetValue(host), Application => (IResourceDictionary?)metadata.ApplicationResources.GetValue(host), _ => throw new NotSupportedException() };
  }
  /// <summary>
  /// Reads the field rather than the public property, so the result may be null; a host of any
  /// other type throws.
  /// </summary>
  internal static Styles? HostStyles(IResourceHost host) {
    var metadata = Required();
    return host switch { StyledElement => (Styles?)metadata.ElementStyles.GetValue(host), Application => (Styles?)metadata.ApplicationStyles.GetValue(host), _ => throw new NotSupportedException() };
  }
  internal static IResourceDictionary? StylesResources(Styles styles) => (IResourceDictionary?)Required().StylesResources.GetValue(styles);
  internal static IList StylesChildren(Styles styles) => (IList)Required().StylesChildren.GetValue(styles)!;
  internal static IResourceDictionary? StyleResources(StyleBase style) => (IResourceDictionary?)Required().StyleResources.GetValue(style);
  internal static IList? StyleChildren(StyleBase style) => (IList?)Required().StyleChildren.GetValue(style);
  internal static ControlTheme? ControlThemeBasis(ControlTheme theme) => (ControlTheme?)Required().ThemeBasis.GetValue(theme);
  internal static IDictionary? DictionaryEntries(Avalonia.Controls.ResourceDictionary dictionary) => (IDictionary?)Required().DictionaryEntries.GetValue(dictionary);
  internal static IList? DictionaryMerged(Avalonia.Controls.ResourceDictionary dictionary) => (IList?)Required().DictionaryMerged.GetValue(dictionary);
  /// <summary>
  /// Takes two reads: the theme dictionary field, then its inner Dictionary. Returns null when the
  /// resource dictionary has no theme dictionary.
  /// </summary>
  internal static IDictionary? DictionaryThemes(Avalonia.Controls.ResourceDictionary dictionary) { var metadata = Required(); var value = metadata.DictionaryThemes.GetValue(dictionary); return value == null ? null : (IDictionary)metadata.ThemeEntries.GetValue(value)!; }
  /// <summary>
  /// Unboxes the private loading flag; any node that is not a ResourceInclude or StyleInclude
  /// throws.
  /// </summary>
  internal static bool IncludeLoading(IResourceNode include) { var metadata = Required(); return include switch { ResourceInclude => (bool)metadata.ResourceIncludeLoading.GetValue(include)!, StyleInclude => (bool)metadata.StyleIncludeLoading.GetValue(include)!, _ => throw new NotSupportedException() }; }
  /// <summary>
  /// Returns null while nothing has been loaded. A StyleInclude is accepted only when it loaded
  /// exactly one style, and that style is returned. An empty or multi-style array throws
  /// NotSupportedException, as does any other node type.
  /// </summary>
  internal static IResourceNode? IncludeLoaded(IResourceNode include) {
    var metadata = Required();
    return include switch {
      ResourceInclude => (IResourceNode?)metadata.ResourceIncludeLoaded.GetValue(include),
      StyleInclude => metadata.StyleIncludeLoaded.GetValue(include) switch { null => null, IStyle[] { Length: 1 } styles => styles[0], _ => throw new NotSupportedException() },
      _ => throw new NotSupportedException()
    };
  }
  internal static Avalonia.Controls.ResourceDictionary FluentCompact(FluentTheme theme) => (Avalonia.Controls.ResourceDictionary)Required().FluentCompact.GetValue(theme)!;
  /// <summary>
  /// The field is a value type, so GetValue returns a boxed value that unboxes directly.
  /// </summary>
  internal static DensityStyle FluentDensity(FluentTheme theme) => (DensityStyle)Required().FluentDensity.GetValue(theme)!;
  /// <summary>
  /// Returns false, with a null parent, only when the host's implementation is not one of the known
  /// ones. True with a null parent means the storage read held no usable parent.
  /// </summary>
  internal static bool TryStylingParent(IStyleHost host, out IStyleHost? parent) {
    var metadata = Required(); var target = InterfaceTarget(host.GetType(), typeof(IStyleHost), "get_StylingParent");
    // The application's implementation ends the chain.
    if (Matches(target, metadata.ApplicationParent)) { parent = null; return true; }
    // Reads the inheritance parent. No parent gives true with null, an IStyleHost parent gives
    // true with that parent, and a parent of any other type gives false.
    if (Matches(target, metadata.ElementParent)) { var value = metadata.InheritanceParent.GetValue(host); parent = value as IStyleHost; return value is null || parent is not null; }
    // A top-level host moves on to its global styles object. A missing one, or one that is not an
    // IStyleHost, still returns true with null.
    if (Matches(target, metadata.TopLevelParent)) { parent = metadata.GlobalStyles.GetValue(host) as IStyleHost; return true; }
    // A popup root uses its logical parent, with the same null handling.
    if (Matches(target, metadata.PopupParent)) { parent = metadata.LogicalParent.GetValue(host) as IStyleHost; return true; }
    parent = null; return false;
  }
  /// <summary>
  /// Every accessor goes through here, so calling one while Available is false throws
  /// NotSupportedException.
  /// </summary>
  private static Metadata Required() => s_metadata.Metadata ?? throw new NotSupportedException();
  /// <summary>
  /// Compares module, declaring type and metadata token instead of using ==. The same method
  /// reached through a derived type's interface map, where ReflectedType differs, still matches.
  /// </summary>
  private static bool Matches(MethodInfo? candidate, MethodInfo expected) => candidate is not null && candidate.Module == expected.Module && candidate.DeclaringType == expected.DeclaringType && candidate.MetadataToken == expected.MetadataToken;
  /// <summary>
  /// Returns the first implementing method whose interface method has the given name, or null.
  /// GetInterfaceMap throws ArgumentException when type does not implement contract, and Qualify
  /// catches that during setup.
  /// </summary>
  private static MethodInfo? InterfaceTarget(Type type, Type contract, string name) {
    var map = type.GetInterfaceMap(contract);
    for (var i = 0; i < map.InterfaceMethods.Length; i++) if (map.InterfaceMethods[i].Name == name) return map.TargetMethods[i];
    return null;
  }
  /// <summary>
  /// Checks the IsSupported gate, then dynamic-code support, then member resolution, and returns
  /// the first failing reason. Success pairs a Metadata with a null reason.
  /// </summary>
  private static (Metadata? Metadata, string Reason) Qualify() {
    if (!McpAvalonia12Diagnostics.IsSupported) return (null, "framework-version-not-qualified");
    if (!RuntimeFeature.IsDynamicCodeSupported) return (null, "native-aot-private-details-unqualified");
    // MissingFieldException and MissingMethodException are subtypes of MemberAccessException, so
    // they are caught here. Any exception type not listed escapes the static initializer as a
    // TypeInitializationException.
    try { return (new(), null!); } catch (Exception ex) when (ex is MemberAccessException or NotSupportedException or ArgumentException or TypeLoadException) { return (null, "framework-members-not-qualified"); }
  }
}
