using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Domain.MathInk;

/// <summary>
/// Turns an authoritative handwritten equation document (not a bitmap/PDF) into a
/// sanitized recognition result. Implementations must honor the supplied cancellation
/// token promptly; on cancellation or any failure the caller keeps the document intact so
/// the user can retry later.
/// </summary>
public interface IMathInkRecognizer
{
    /// <summary>
    /// Cancellation or failure leaves the document untouched, so a retry can use the same document.
    /// </summary>
    Task<MathInkRecognition> RecognizeAsync(MathInkDocument document, CancellationToken cancellationToken);
}
