using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peak4KScreenshot
{
    /// <summary>
    /// The add-on's own on-screen message. Its canvas name carries HudController's prefix, so
    /// captures leave it alone.
    /// </summary>
    public static class Notification
    {
        private const float Seconds = 4f;
        private const int FontSize = 28;
        private static GameObject _current;

        public static void Show(string message)
        {
            // A new message replaces one still shown.
            if (_current != null)
            {
                Object.Destroy(_current);
            }
            _current = new GameObject("Peak4KScreenshot_Notification");
            Canvas canvas = _current.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32767;

            var textObject = new GameObject("Peak4KScreenshot_NotificationText");
            textObject.transform.SetParent(_current.transform);
            TMP_FontAsset font = NotificationFont.Get();
            if (font != null)
            {
                var text = textObject.AddComponent<TextMeshProUGUI>();
                text.font = font;
                text.fontSize = FontSize;
                text.text = message;
            }
            else
            {
                var text = textObject.AddComponent<Text>();
                text.font = NotificationFont.GetSystemFont();
                text.fontSize = FontSize;
                text.text = message;
            }
            Object.Destroy(_current, Seconds);
        }
    }
}
