/*
 * Steps of the dubbing wizard, from input through translation review to synthesis.
 */
namespace CallaVia.Studio.ViewModels.Dubbing;

public enum DubbingWizardStep { Input, PreparingTranslation, ReviewTranslation, Synthesizing, Done }
