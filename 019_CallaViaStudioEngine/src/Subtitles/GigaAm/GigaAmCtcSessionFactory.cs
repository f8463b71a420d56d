namespace CallaVia.Studio.Engine.Subtitles.GigaAm;

/// <summary>Opens the two-file ONNX session (preprocessor and encoder with CTC head).</summary>
public sealed class GigaAmCtcSessionFactory : ICtcSessionFactory
{
    public ICtcSession Create(string preprocessorPath, string encoderPath, int expectedVocabPlusBlank) =>
        new GigaAmCtcSession(preprocessorPath, encoderPath, expectedVocabPlusBlank);
}
