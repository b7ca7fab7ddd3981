using System;
using System.Collections.Generic;

/// <summary>
/// A downloaded language pack (dataLanguage.php): the language, its version and the texts keyed
/// by their English original.
/// </summary>
[Serializable]
public class TranslationData
{
    public Language CurrentLanguage;
    public int Version;
    public Dictionary<string, string> Translations = new Dictionary<string, string>();

    /// <summary>
    /// The text in CurrentLanguage, or the key itself when the pack has none for it.
    /// </summary>
    public string Translate(string key)
    {
        string text;
        if (key != null && Translations != null && Translations.TryGetValue(key, out text))
            return text;
        return key;
    }
}
