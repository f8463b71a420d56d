/*
 * Holds a WER score, word counts, edit distance, recognized text.
 */
namespace CallaVia.Studio.Services.Dubbing;

public sealed record DubWerResult(
		double Wer,
		int ReferenceWordCount,
		int HypothesisWordCount,
		int EditDistance,
		string RecognizedText);
