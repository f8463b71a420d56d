/*
 * Classifies a dropped file by kind; Unsupported is the zero default.
 */
namespace CallaVia.Studio.Services;

enum FileDropKind
{
    Unsupported,
    Image,
    Video,
    Audio,
    Model,
    Presentation,
    Document,
    Browser
}
