/*
 * Turns an HTTP status and an optional server error code into a Russian message for the user. The
 * error code is checked first, and the status code is only consulted when the code is null or not
 * listed. Three fixed messages sit beside Describe for callers that need them.
 */
using System.Net;

namespace CallaVia.Studio.Services.EditorApi;

internal static class EditorApiErrors
{
    public const string Network = "Нет связи с сервисом изображений. Проверьте подключение к интернету.";
    public const string NoOrganization = "Не удалось определить организацию. Войдите в аккаунт заново.";
    public const string InvalidResponse = "CallaVia Web API вернул некорректный ответ.";

    /// <summary>
    /// Example: status 500 with code "Unauthorized" gives the session-expired text. A null code
    /// with status 429 gives the quota text. An unknown code with status 418 gives the generic text
    /// ending in "(418)".
    /// </summary>
    public static string Describe(HttpStatusCode status, string? errorCode = null) => errorCode switch
    {
        "ValidationFailed" or "RequiredFieldMissing" or "InvalidFormat"
            or "InvalidRange" or "InvalidValue" => "Проверьте исходные данные и повторите запрос.",
        "Unauthorized" => "Сессия CallaVia истекла. Войдите в аккаунт заново.",
        "Forbidden" or "AiAccessDenied" => "ИИ недоступен для пользователя или выбранной организации.",
        "AiGenerationLimitExceeded" or "AiPremiumLimitExceeded" => "Квота генерации исчерпана. Попробуйте позже.",
        "AiLlmUnavailable" => "Сервис ИИ временно недоступен. Попробуйте позже.",
        "AiInvalidResponse" => "Сервис ИИ вернул некорректный ответ. Попробуйте ещё раз.",
        "AiUsageFinalizing" or "AiRequestInProgress" =>
            "Предыдущий запрос ещё обрабатывается. Попробуйте получить результат позже.",
        "HiggsfieldSubmitOutcomeUnknown" =>
            "Сервис не подтвердил результат генерации. Проверьте предыдущую попытку перед запуском новой.",
        _ => (int)status switch
        {
            401 => "Требуется вход. Войдите в аккаунт заново.",
            402 or 429 => "Квота генерации исчерпана. Попробуйте позже.",
            403 => "Нет доступа к сервису изображений (проверьте права организации).",
            400 or 422 => "Некорректный запрос к сервису изображений.",
            404 => "Не найдено (возможно, ссылка устарела — сгенерируйте заново).",
            410 => "Данные устарели. Сгенерируйте заново.",
            502 or 503 or 504 => "Сервис изображений временно недоступен. Попробуйте позже.",
            _ => $"Ошибка сервиса изображений ({(int)status}).",
        },
    };
}
