// Stand-in for the game's own classes (Assembly-CSharp) that Peak4KScreenshot reads by reflection:
// its camera singleton, its language setting and its font swapper.
using TMPro;
using UnityEngine;

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    public Camera cam;
}

public class LocalizedText : MonoBehaviour
{
    public enum Language
    {
        English,
        SimplifiedChinese,
        TraditionalChinese
    }

    public static Language CURRENT_LANGUAGE;
}

public class FontFallbackSwapper : MonoBehaviour
{
    public static FontFallbackSwapper instance;
    public TMP_FontAsset mainBaseFont;
}
