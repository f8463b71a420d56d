using CallaVia.Studio.Ai.Generation;

namespace CallaVia.Studio.ViewModels.StudyMaterials;

/// <summary>
/// Пункт селектора глубины генерации в визарде.
/// </summary>
public sealed record StudyMaterialDetailOption(StudyMaterialDetail Value, string Label);

/// <summary>
/// Чекбокс одного типа материала с русским названием для визарда.
/// </summary>
public sealed class StudyMaterialTypeOption : BaseViewModel
{
    private bool _isSelected;

    public StudyMaterialTypeOption(StudyMaterialType type, bool isSelected)
    {
        Type = type;
        // Title and AI flag come from the catalog once and do not change afterwards.
        TitleRu = StudyMaterialCatalog.TitleRu(type);
        IsAiGenerated = StudyMaterialCatalog.IsAiGenerated(type);
        _isSelected = isSelected;
    }

    public StudyMaterialType Type { get; }

    public string TitleRu { get; }

    /// <summary>Признак ИИ-генерации; иначе материал строится по шаблону.</summary>
    public bool IsAiGenerated { get; }

    public bool IsSelected
    {
        get => _isSelected;
        // The wizard listens for this property name to refresh whether generation is allowed.
        set => SetProperty(ref _isSelected, value);
    }
}
