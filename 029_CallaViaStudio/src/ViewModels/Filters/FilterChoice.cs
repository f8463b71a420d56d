namespace CallaVia.Studio.ViewModels.Filters;

/// <summary>Пункт каталога доступных фильтров: идентификатор и отображаемое имя.</summary>
public readonly record struct FilterChoice(string Id, string DisplayName);
