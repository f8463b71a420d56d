using CallaVia.Studio.Services;

namespace CallaVia.Studio;

/// <summary>
/// How copied elements travel as clipboard text: an element transfer package, recognised by its
/// kind and bounded in length like the package JSON itself.
/// </summary>
internal static class ClipboardElementCodec
{
    internal const string Kind = ElementTransferService.PackageKind;

    internal const int MaximumPackageCharacters = ElementTransferService.MaximumJsonLength;
}
