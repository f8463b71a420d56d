/*
 * Two enums name kinds of study material and detail levels, and Concise is an alias of Brief.
 */
namespace CallaVia.Studio.Ai.Generation;

public enum StudyMaterialType
{
    Introduction,
    Notes,
    Glossary,
    QuestionsAndTasks,
    Summary,
    Recommendations,
    Transcript,
}

public enum StudyMaterialDetail
{
    Brief,
    Standard,
    Detailed,
    Concise = Brief,
}
