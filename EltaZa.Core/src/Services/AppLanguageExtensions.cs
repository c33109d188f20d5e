/*
 * Maps AppLanguage values to and from short language-tag strings, resolves the System choice
 * against the current UI culture, and supplies a display name for each value. ToCode and FromCode
 * are near inverses: FromCode lowercases its input and accepts extra Chinese aliases. FromCode
 * maps anything unknown, including null, to System, while ToCode sends unknown enum values to
 * "en". Resolve uses FromCode to turn the culture's two-letter language into an enum value and
 * falls back to English.
 */
using System.Globalization;

namespace EltaZa.Core.Services;

public static class AppLanguageExtensions
{
    /// <summary>
    /// The codes serve as the outer keys of the translation table that L10n.T reads. "zh-Hans" and
    /// "zh-Hant" keep their capitals here, so they only round-trip because FromCode lowercases its
    /// input.
    /// </summary>
    public static string ToCode(this AppLanguage lang) => lang switch
    {
        AppLanguage.System => "system",
        AppLanguage.En => "en",
        AppLanguage.Fr => "fr",
        AppLanguage.Es => "es",
        AppLanguage.De => "de",
        AppLanguage.It => "it",
        AppLanguage.Pt => "pt",
        AppLanguage.Nl => "nl",
        AppLanguage.Pl => "pl",
        AppLanguage.Ru => "ru",
        AppLanguage.Ja => "ja",
        AppLanguage.Ko => "ko",
        AppLanguage.ZhHans => "zh-Hans",
        AppLanguage.ZhHant => "zh-Hant",
        AppLanguage.Ar => "ar",
        AppLanguage.Tr => "tr",
        AppLanguage.Hi => "hi",
        AppLanguage.Id => "id",
        AppLanguage.Vi => "vi",
        AppLanguage.Th => "th",
        AppLanguage.Uk => "uk",
        AppLanguage.Cs => "cs",
        AppLanguage.Hu => "hu",
        AppLanguage.Ro => "ro",
        AppLanguage.El => "el",
        AppLanguage.Fa => "fa",
        _ => "en",
    };

    /// <summary>
    /// Null becomes an empty string, which matches no arm and yields System. For example, "zh-TW"
    /// lowercases to "zh-tw" and gives ZhHant.
    /// </summary>
    public static AppLanguage FromCode(string? code) => (code ?? string.Empty).ToLowerInvariant() switch
    {
        "system" => AppLanguage.System,
        "en" => AppLanguage.En,
        "fr" => AppLanguage.Fr,
        "es" => AppLanguage.Es,
        "de" => AppLanguage.De,
        "it" => AppLanguage.It,
        "pt" => AppLanguage.Pt,
        "nl" => AppLanguage.Nl,
        "pl" => AppLanguage.Pl,
        "ru" => AppLanguage.Ru,
        "ja" => AppLanguage.Ja,
        "ko" => AppLanguage.Ko,
        "zh" or "zh-hans" or "zh-cn" => AppLanguage.ZhHans,
        "zh-hant" or "zh-tw" or "zh-hk" => AppLanguage.ZhHant,
        "ar" => AppLanguage.Ar,
        "tr" => AppLanguage.Tr,
        "hi" => AppLanguage.Hi,
        "id" => AppLanguage.Id,
        "vi" => AppLanguage.Vi,
        "th" => AppLanguage.Th,
        "uk" => AppLanguage.Uk,
        "cs" => AppLanguage.Cs,
        "hu" => AppLanguage.Hu,
        "ro" => AppLanguage.Ro,
        "el" => AppLanguage.El,
        "fa" => AppLanguage.Fa,
        _ => AppLanguage.System,
    };

    public static AppLanguage Resolve(this AppLanguage lang)
    {
        // An explicit choice is returned as is; only System is looked up from the culture.
        if (lang != AppLanguage.System) return lang;
        var name = CultureInfo.CurrentUICulture.Name.ToLowerInvariant();
        // The Chinese scripts are checked by full culture name first, because the two-letter name
        // "zh" cannot tell them apart. A prefix match lets "zh-Hant-TW" count as ZhHant, and
        // "zh-SG" falls through to the two-letter "zh" and becomes ZhHans.
        if (name.StartsWith("zh-hant") || name.StartsWith("zh-tw") || name.StartsWith("zh-hk")) return AppLanguage.ZhHant;
        if (name.StartsWith("zh-hans") || name.StartsWith("zh-cn") || name == "zh") return AppLanguage.ZhHans;
        var two = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        var hit = FromCode(two);
        // A culture whose language has no arm, such as "sv", makes FromCode return System. That
        // result is turned into En, so Resolve never returns System.
        return hit == AppLanguage.System ? AppLanguage.En : hit;
    }

    /// <summary>
    /// Only the System label goes through L10n.T and follows the UI language. Every other value has
    /// a fixed name in its own script.
    /// </summary>
    public static string DisplayName(this AppLanguage lang) => lang switch
    {
        AppLanguage.System => L10n.T("System Default"),
        AppLanguage.En => "English",
        AppLanguage.Fr => "Français",
        AppLanguage.Es => "Español",
        AppLanguage.De => "Deutsch",
        AppLanguage.It => "Italiano",
        AppLanguage.Pt => "Português",
        AppLanguage.Nl => "Nederlands",
        AppLanguage.Pl => "Polski",
        AppLanguage.Ru => "Русский",
        AppLanguage.Ja => "日本語",
        AppLanguage.Ko => "한국어",
        AppLanguage.ZhHans => "简体中文",
        AppLanguage.ZhHant => "繁體中文",
        AppLanguage.Ar => "العربية",
        AppLanguage.Tr => "Türkçe",
        AppLanguage.Hi => "हिन्दी",
        AppLanguage.Id => "Bahasa Indonesia",
        AppLanguage.Vi => "Tiếng Việt",
        AppLanguage.Th => "ไทย",
        AppLanguage.Uk => "Українська",
        AppLanguage.Cs => "Čeština",
        AppLanguage.Hu => "Magyar",
        AppLanguage.Ro => "Română",
        AppLanguage.El => "Ελληνικά",
        AppLanguage.Fa => "فارسی",
        _ => "English",
    };
}
