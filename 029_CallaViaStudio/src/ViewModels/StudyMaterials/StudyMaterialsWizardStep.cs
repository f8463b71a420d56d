/*
 * Steps of the study materials wizard, from input through generating and review to done.
 */
namespace CallaVia.Studio.ViewModels.StudyMaterials;

public enum StudyMaterialsWizardStep { Input, Generating, Review, Done }
