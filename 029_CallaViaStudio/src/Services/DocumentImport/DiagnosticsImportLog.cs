using System.Text.RegularExpressions;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.DocumentImport.Parsing;

namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>
/// Адаптер реализует internal-интерфейс парсеров поверх публичного конечного logger gateway.
/// Структурированные плейсхолдеры отображаются человекочитаемо без внутренней инфраструктуры.
/// </summary>
internal sealed partial class DiagnosticsImportLog : IImportDiagnostics
{
		private const string Component = "DocumentImport";

		/// <summary>
		/// Debug and information output are deliberately dropped; only warnings and errors reach
		/// the durable log.
		/// </summary>
		public void LogDebug(string messageTemplate, params object[] args)
		{
				// Debug намеренно не используется в durable log: детализация не помогает обычному пользователю.
		}

		public void LogInformation(string messageTemplate, params object[] args)
		{
				// Информационные сообщения не попадают в пользовательский журнал.
		}

		public void LogWarning(string messageTemplate, params object[] args)
		{
				string message = Render(messageTemplate, args);
				DiagnosticsLogger.Warn(Component, message);
		}

		/// <summary>
		/// The exception's message is appended after " :: "; its stack trace is not logged.
		/// </summary>
		public void LogWarning(Exception exception, string messageTemplate, params object[] args)
		{
				string message = Render(messageTemplate, args) + " :: " + exception.Message;
				DiagnosticsLogger.Warn(Component, message);
		}

		public void LogError(Exception exception, string messageTemplate, params object[] args)
		{
				string message = Render(messageTemplate, args) + " :: " + exception.Message;
				DiagnosticsLogger.Error(Component, message);
		}

		/// <summary>
		/// Подставляет аргументы в `{Name}` плейсхолдеры по порядку. Лишние плейсхолдеры
		/// остаются как есть, null-аргументы выводятся как "null".
		/// </summary>
		internal static string Render(string messageTemplate, object[] args)
		{
				// With no arguments the template is returned untouched, braces included.
				if (args.Length == 0) return messageTemplate;
				int index = 0;
				// Placeholders are filled strictly by position, not by name: "{A} {B}" with one
				// argument "x" gives "x {B}".
				return PlaceholderRegex().Replace(messageTemplate, m =>
				{
						if (index >= args.Length) return m.Value;
						return args[index++]?.ToString() ?? "null";
				});
		}

		/// <summary>
		/// Matches a brace pair with at least one non-brace character inside, so "{}" and nested
		/// braces are left alone.
		/// </summary>
		[GeneratedRegex(@"\{[^{}]+\}")]
		private static partial Regex PlaceholderRegex();
}
