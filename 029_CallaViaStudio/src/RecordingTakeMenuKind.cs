/*
 * Recording take menu kinds; Touch is fixed at 2, so the value 1 has no name.
 */
namespace CallaVia.Studio;

enum RecordingTakeMenuKind
{
    None,
    Touch = 2
}
