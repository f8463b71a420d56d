namespace CallaVia.Studio.Engine.Subtitles.GigaAm;

public interface ICtcSessionFactory
{
    /// <param name="expectedVocabPlusBlank">Token file size + 1, used to pick the output layout (B,T,V) vs (B,V,T).</param>
    ICtcSession Create(string preprocessorPath, string encoderPath, int expectedVocabPlusBlank);
}
