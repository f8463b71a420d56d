
namespace CallaVia.Studio.Services.EditorApi.Contracts;

/// <summary>
/// One column's summary statistics. Statistics that don't apply stay null rather than zero.
/// </summary>
public sealed record TableColumnAggregates(
    string ColumnName,
    TableColumnType Type,
    int Count,
    int CountNonEmpty,
    double? Sum,
    double? Min,
    double? Max,
    double? Mean,
    DateTime? MinDate,
    DateTime? MaxDate,
    int? DistinctCount,
    IReadOnlyList<string> TopValues);

/// <summary>
/// The structured spreadsheet view: sheet, columns, rows and per-column aggregates.
/// </summary>
public sealed record TableReference(
    string SheetName,
    IReadOnlyList<TableColumn> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlyList<TableColumnAggregates> Aggregates,
    int TotalRowCount,
    bool Truncated,
    string SourceFormat,
    TableTruncationReason TruncationReason = TableTruncationReason.None);
