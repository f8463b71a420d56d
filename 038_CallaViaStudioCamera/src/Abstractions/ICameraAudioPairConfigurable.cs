/*
 * Lets a caller pick which audio pair a camera uses, given as an integer index.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraAudioPairConfigurable
{
    void SetSelectedAudioPair(int selectedPair);
}
