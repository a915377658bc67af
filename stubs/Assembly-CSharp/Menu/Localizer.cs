// Stand-in for the game's Localizer, written from the plug-in's calls.
using System;
using System.Collections.Generic;

/// <summary>
/// Holds the current language in m_locale (read by the plug-in through reflection) and calls the
/// registered callbacks when SetLanguage changes it. Phrases are not translated: a key reads as
/// itself.
/// </summary>
public static partial class Localizer
{
    public enum Language
    {
        English = 0,
        SimplifiedChinese = 7
    }

    private static Language m_locale = Language.English;

    private static readonly List<KeyValuePair<object, Action>> s_callbacks = new List<KeyValuePair<object, Action>>();

    public static void RegisterCallback(object owner, Action callback)
    {
        s_callbacks.Add(new KeyValuePair<object, Action>(owner, callback));
    }

    public static void UnregisterCallback(object owner)
    {
        s_callbacks.RemoveAll(c => c.Key == owner);
    }

    public static string GetSinglePhrase(string key)
    {
        return key;
    }

    /// <summary>Changes the language (Host and tests) and calls every registered callback.</summary>
    public static void SetLanguage(Language language)
    {
        if (m_locale == language)
            return;
        m_locale = language;
        foreach (KeyValuePair<object, Action> c in s_callbacks.ToArray())
            c.Value();
    }
}
