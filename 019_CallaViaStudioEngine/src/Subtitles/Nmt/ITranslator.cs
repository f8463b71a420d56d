/*
 * Translates text synchronously, one string in and one out.
 */
namespace CallaVia.Studio.Engine.Subtitles.Nmt;

public interface ITranslator : IDisposable
{
    string Translate(string text);
}
