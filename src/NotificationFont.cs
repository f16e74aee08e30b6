/*
 * Finds fonts for on-screen notifications, each lookup running at most once and caching its
 * result. Get looks for a TextMeshPro font, first from the game's font swapper singleton through
 * reflection, then from any TextMeshProUGUI in the scene. GetSystemFont builds a dynamic operating
 * system font from a list of candidate names.
 */
using System;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace Peak4KScreenshot
{
    public static class NotificationFont
    {
        private static TMP_FontAsset _font;
        /// <summary>
        /// Set before searching, so after a failed search every later call returns null without
        /// retrying; a found font is returned earlier and never reaches this flag.
        /// </summary>
        private static bool _searched;

        private static Font _osFont;
        private static bool _osFontSearched;

        public static TMP_FontAsset Get()
        {
            if (_font != null)
            {
                return _font;
            }
            if (_searched)
            {
                return null;
            }
            _searched = true;

            // 优先从游戏的 FontFallbackSwapper 单例拿已加载的基础字体
            try
            {
                Type t = Type.GetType("FontFallbackSwapper, Assembly-CSharp");
                if (t != null)
                {
                    object inst = t.GetField("instance", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
                    if (inst != null)
                    {
                        // A missing field or a value that is not a TMP_FontAsset leaves _font
                        // null, which sends the search on to the scene fallback.
                        _font = t.GetField("mainBaseFont", BindingFlags.Public | BindingFlags.Instance)?.GetValue(inst) as TMP_FontAsset;
                    }
                }
            }
            catch (Exception) { }

            // 回退：取场景中任一 TextMeshProUGUI 的字体
            if (_font == null)
            {
                try
                {
                    TextMeshProUGUI[] texts = UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None);
                    // The first text component that has a font wins; FindObjectsByType returns the
                    // objects unsorted, so which font that is can vary between scenes.
                    foreach (TextMeshProUGUI t in texts)
                    {
                        if (t != null && t.font != null)
                        {
                            _font = t.font;
                            break;
                        }
                    }
                }
                catch (Exception) { }
            }

            return _font;
        }

        // 系统字体（备用），优先选择支持 CJK 的字体
        public static Font GetSystemFont()
        {
            if (_osFont != null)
            {
                return _osFont;
            }
            if (_osFontSearched)
            {
                return null;
            }
            _osFontSearched = true;

            string[] candidates = new[] {
                "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "SimSun", "DengXian",
                "PingFang SC", "Hiragino Sans GB", "Noto Sans CJK SC", "WenQuanYi Micro Hei",
                "Source Han Sans SC", "Arial Unicode MS" };
            foreach (string name in candidates)
            {
                try
                {
                    // Names are tried in list order at size 24; the first call that returns a font
                    // ends the loop, and a throwing call just moves on to the next name.
                    Font f = Font.CreateDynamicFontFromOSFont(name, 24);
                    if (f != null)
                    {
                        _osFont = f;
                        break;
                    }
                }
                catch (Exception) { }
            }

            // 最后兜底：让 Unity 从候选列表中自己挑一个字体
            if (_osFont == null)
            {
                try
                {
                    // The array overload receives the whole list at once, for when no single name
                    // produced a font.
                    _osFont = Font.CreateDynamicFontFromOSFont(candidates, 24);
                }
                catch (Exception) { }
            }

            return _osFont;
        }
    }
}
