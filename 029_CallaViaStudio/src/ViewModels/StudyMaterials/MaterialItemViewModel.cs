using CallaVia.Studio.Ai.Generation;

namespace CallaVia.Studio.ViewModels.StudyMaterials;

/// <summary>
/// Одна карточка готового материала: заголовок, маркдаун и признак ИИ/шаблона.
/// </summary>
public sealed class MaterialItemViewModel : BaseViewModel
{
    private string _markdown;

    public MaterialItemViewModel(StudyMaterial material)
    {
        System.ArgumentNullException.ThrowIfNull(material);

        Type = material.Type;
        TitleRu = material.TitleRu;
        IsAiGenerated = material.IsAiGenerated;
        UsedFallback = material.UsedFallback;
        _markdown = material.Markdown;
    }

    public StudyMaterialType Type { get; }

    public string TitleRu { get; }

    public bool IsAiGenerated { get; }

    public bool UsedFallback { get; }

    public string Markdown
    {
        get => _markdown;
        set => SetProperty(ref _markdown, value);
    }

    /// <summary>
    /// Собирает итоговый генератор-агностик материал для выгрузки, учитывая правки пользователя.
    /// </summary>
    public StudyMaterial ToDomain()
    {
        // Type, title and the AI/fallback flags are fixed at construction; only Markdown can
        // differ from the generated material.
        return new StudyMaterial(Type, TitleRu, Markdown, IsAiGenerated, UsedFallback);
    }
}
