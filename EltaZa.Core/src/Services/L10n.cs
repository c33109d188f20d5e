/*
 * Translates English UI strings by looking them up in a JSON table embedded in the assembly. The
 * table is keyed first by the language code from ToCode and then by the English text itself. It is
 * parsed once, on first lookup, through Lazy. A missing or unparsable resource gives an empty
 * table, so every lookup then returns its key unchanged.
 */
using System.Reflection;
using System.Text.Json;

namespace EltaZa.Core.Services;

public static class L10n
{
    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> Translations = new(LoadTranslations);

    private static Dictionary<string, Dictionary<string, string>> LoadTranslations()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            using var stream = asm.GetManifestResourceStream("EltaZa.Core.Resources.translations.json");
            if (stream is null) return new();
            using var reader = new StreamReader(stream);
            var json = reader.ReadToEnd();
            return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json) ?? new();
        }
        catch
        {
            return new();
        }
    }

    public static string T(string key)
    {
        var lang = AppSettings.Shared.Language.Resolve();
        // Keys are the English text, so English needs no lookup.
        if (lang == AppLanguage.En) return key;
        var code = lang.ToCode();
        if (Translations.Value.TryGetValue(code, out var dict) && dict.TryGetValue(key, out var v))
            return v;
        return key;
    }

    public static string RetentionLabel(int minutes)
    {
        // Values above the longest rack retention read "Infinite". Integer division truncates: 90
        // gives "1 hour" and 2880 gives "2 days".
        if (minutes > AppSettings.RackLongestRetentionMinutes) return T("Infinite");
        if (minutes < 60) return $"{minutes} {(minutes == 1 ? T("minute") : T("minutes"))}";
        if (minutes < 1440) { var h = minutes / 60; return $"{h} {(h == 1 ? T("hour") : T("hours"))}"; }
        var d = minutes / 1440; return $"{d} {(d == 1 ? T("day") : T("days"))}";
    }
}
