/*
 * Chooses between English and Chinese for every user-facing string. Init sets Current once, from
 * the game's own language setting or, when that cannot be read, from the operating system
 * language. Get then returns the matching text, and before Init it returns English.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Peak4KScreenshot
{
    public static class Lang
    {
        public static UiLanguage Current { get; private set; } = UiLanguage.English;

        public static void Init()
        {
            Current = Detect();
        }

        private static UiLanguage Detect()
        {
            // 优先读取游戏内部的 LocalizedText.CURRENT_LANGUAGE
            try
            {
                Type t = Type.GetType("LocalizedText, Assembly-CSharp");
                if (t != null)
                {
                    var field = t.GetField("CURRENT_LANGUAGE",
                        BindingFlags.Public | BindingFlags.Static);
                    if (field != null)
                    {
                        object val = field.GetValue(null);
                        if (val != null)
                        {
                            string s = val.ToString();
                            // Once the game field is read, its value decides alone: anything other
                            // than the two Chinese names gives English without consulting the
                            // system language.
                            if (s == "SimplifiedChinese" || s == "TraditionalChinese")
                            {
                                return UiLanguage.Chinese;
                            }
                            return UiLanguage.English;
                        }
                    }
                }
            }
            catch (Exception) { }

            // Reached when the type or field is missing, the value is null, or reflection throws.
            SystemLanguage lang = Application.systemLanguage;
            if (lang == SystemLanguage.ChineseSimplified || lang == SystemLanguage.ChineseTraditional)
            {
                return UiLanguage.Chinese;
            }

            return UiLanguage.English;
        }

        public static string Get(string en, string zh)
        {
            return Current == UiLanguage.English ? en : zh;
        }
    }
}
