/*
 * An output is either starting or running; Starting is the zero default.
 */
namespace CallaVia.Studio.Engine;

enum OutputStartState
{
    Starting,
    Running
}
