namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>
/// Результат попытки экспортировать IR-документ.
/// </summary>
internal sealed record DocumentExportResult(
		int WarningCount,
		IReadOnlyList<DocumentImportDiagnostic> Diagnostics);
