/*
 * Holds the app's UI language, loaded from saved settings the first time the class is used; "et"
 * maps to Estonian and any other code to English. SetLanguage saves the code first, then updates
 * CurrentLanguage, then re-applies text to tagged elements via Localize.RefreshAll. It raises
 * LanguageChanged last, so handlers see the new language already applied.
 */
using System;
using Microsoft.UI.Xaml.Controls;

namespace MelvaTo;

public static class LocalizationManager
{
    public static event Action? LanguageChanged;

    public static AppLanguage CurrentLanguage { get; private set; } = LoadSaved();

    public static string CurrentLanguageCode => CurrentLanguage == AppLanguage.Estonian ? "et" : "en";

    private static AppLanguage LoadSaved()
    {
        var settings = LocalAppSettingsStore.Load();
        return settings.Language == "et" ? AppLanguage.Estonian : AppLanguage.English;
    }

    public static void SetLanguage(AppLanguage language)
    {
        AppSettingsData settings = LocalAppSettingsStore.Load();
        settings.Language = language == AppLanguage.Estonian ? "et" : "en";
        LocalAppSettingsStore.Save(settings);
        CurrentLanguage = language;
        Localize.RefreshAll();
        LanguageChanged?.Invoke();
    }
}
