/*
 * Turns a license validation result into user-facing status text. GetKey maps each validation code
 * to a localization key, and Describe pairs that key with built-in Russian text for the same code.
 * Text uses the localized entry when one exists and the built-in text otherwise. Codes outside the
 * listed cases share a generic key and a generic server-rejection message.
 */
using CallaVia.Studio.Licensing;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Services;

internal static class LicenseStatusText
{
    public static string Describe(LicenseValidationResult result)
    {
        var key = GetKey(result);
        // The cases mirror GetKey one for one, so each code's fallback matches its key; a code
        // listed in only one switch falls to the generic branch of the other.
        var fallback = result.Code switch
        {
            LicenseValidationCode.Valid => "Лицензия действительна",
            LicenseValidationCode.TokenMissing => "Лицензия не активирована",
            LicenseValidationCode.TokenExpired =>
                "Срок локального разрешения истёк. Обновите лицензию через аккаунт",
            LicenseValidationCode.TokenRevoked =>
                "Разрешение отозвано. Повторите активацию через аккаунт",
            LicenseValidationCode.MachineNotRegistered =>
                "Устройство больше не зарегистрировано. Повторите активацию",
            LicenseValidationCode.MachineDeactivationRequired =>
                "Достигнут лимит устройств лицензии",
            LicenseValidationCode.LicenseInactive => "Лицензия отключена",
            LicenseValidationCode.LicenseSuspended => "Лицензия приостановлена",
            LicenseValidationCode.LicenseUnknown =>
                "Лицензия или разрешение не найдены на сервере",
            LicenseValidationCode.FingerprintMismatch =>
                "Лицензия привязана к другому устройству",
            LicenseValidationCode.NotYetValid =>
                "Разрешение ещё не действует. Проверьте дату и время компьютера",
            LicenseValidationCode.InvalidSignature => "Подпись лицензии недействительна",
            LicenseValidationCode.UnsupportedVersion =>
                "Версия лицензии не поддерживается этой версией Studio",
            LicenseValidationCode.MachineBindingRequired =>
                "Требуется лицензия, привязанная к устройству",
            LicenseValidationCode.ActivationRequired =>
                "Для этой лицензии требуется другой способ активации",
            LicenseValidationCode.MalformedLicense => "Неверный формат лицензии",
            _ => "Сервер отклонил запрос лицензии. Повторите позже или обратитесь в поддержку"
        };
        return Text(key, fallback);
    }

    /// <summary>
    /// Key names do not always echo code names: MachineNotRegistered maps to HeartbeatLost,
    /// LicenseUnknown to NotFound and MachineBindingRequired to UnboundNotAllowed, so translations
    /// must be keyed by these strings.
    /// </summary>
    public static string GetKey(LicenseValidationResult result) => result.Code switch
    {
        LicenseValidationCode.Valid => "License_Status_Valid",
        LicenseValidationCode.TokenMissing => "License_Status_Missing",
        LicenseValidationCode.TokenExpired => "License_Status_Expired",
        LicenseValidationCode.TokenRevoked => "License_Status_Revoked",
        LicenseValidationCode.MachineNotRegistered =>
            "License_Status_HeartbeatLost",
        LicenseValidationCode.MachineDeactivationRequired =>
            "License_Status_MachineLimit",
        LicenseValidationCode.LicenseInactive => "License_Status_Inactive",
        LicenseValidationCode.LicenseSuspended => "License_Status_Suspended",
        LicenseValidationCode.LicenseUnknown => "License_Status_NotFound",
        LicenseValidationCode.FingerprintMismatch =>
            "License_Status_FingerprintMismatch",
        LicenseValidationCode.NotYetValid => "License_Status_NotYetValid",
        LicenseValidationCode.InvalidSignature => "License_Status_InvalidSignature",
        LicenseValidationCode.UnsupportedVersion => "License_Status_UnsupportedVersion",
        LicenseValidationCode.MachineBindingRequired =>
            "License_Status_UnboundNotAllowed",
        LicenseValidationCode.ActivationRequired =>
            "License_Status_ActivationRequired",
        LicenseValidationCode.MalformedLicense => "License_Status_Malformed",
        _ => "License_Status_Unknown"
    };

    internal static string Text(string key, string fallback)
    {
        // A lookup result equal to the key itself is treated as a missing entry. For example,
        // TokenExpired gives the key License_Status_Expired; if the lookup returns that same
        // string, the Russian fallback is shown instead of the raw key.
        var text = LocalizationManager.Instance.Get(key);
        return text == key ? fallback : text;
    }
}
