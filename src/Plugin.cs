using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Peak4KScreenshot
{
    /// <summary>
    /// The entry point that BepInEx loads: it binds the settings, starts a capture on the capture
    /// key and shows the result.
    /// </summary>
    [BepInPlugin("Peak4KScreenshot", "Peak4KScreenshot", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private ConfigEntry<int> _width;
        private ConfigEntry<int> _height;
        private ConfigEntry<int> _superSample;
        private ConfigEntry<bool> _hideHud;
        private ConfigEntry<OrientationFix> _orientation;
        private ConfigEntry<UiScaleMode> _uiScale;
        private ConfigEntry<bool> _boostQuality;
        private ConfigEntry<string> _outputFolder;
        private ConfigEntry<KeyCode> _captureKey;
        private ConfigEntry<KeyCode> _diagnosticsKey;
        private bool _capturing;

        private void Awake()
        {
            Log.Init(Logger);
            Lang.Init();
            _width = Config.Bind("Capture", "Width", 3840, "Width of the saved PNG in pixels.");
            _height = Config.Bind("Capture", "Height", 2160, "Height of the saved PNG in pixels.");
            _superSample = Config.Bind("Capture", "SuperSample", 1, "Renders this many times larger on each axis, then scales down.");
            _hideHud = Config.Bind("Capture", "HideHud", false, "Hides the HUD instead of capturing it.");
            _orientation = Config.Bind("Capture", "Orientation", OrientationFix.None, "Flips the picture: None, FlipVertical, FlipHorizontal or Rotate180.");
            _uiScale = Config.Bind("Capture", "UiScale", UiScaleMode.Auto, "Auto keeps the HUD's scaling; MatchScreen scales it to the capture size.");
            _boostQuality = Config.Bind("Capture", "BoostQuality", false, "Raises the quality settings during the capture.");
            _outputFolder = Config.Bind("Capture", "OutputFolder", "Screenshots", "Folder of the PNG files; a relative one lies under the game's folder.");
            _captureKey = Config.Bind("Keys", "CaptureKey", KeyCode.F9, "Key that takes a screenshot.");
            _diagnosticsKey = Config.Bind("Keys", "DiagnosticsKey", KeyCode.F10, "Key that logs every canvas in the scene.");
            gameObject.AddComponent<UnityMainThreadDispatcher>();
            Log.Info(Lang.Get("Loaded", "已加载"));
        }

        private void Update()
        {
            // A second capture while one runs would record the converted canvases as their originals.
            if (Input.GetKeyDown(_captureKey.Value) && !_capturing)
            {
                _capturing = true;
                string path = Path.Combine(_outputFolder.Value, "Screenshot_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
                var request = new CaptureRequest(_width.Value, _height.Value, _superSample.Value, _hideHud.Value, path,
                                                 _orientation.Value, _uiScale.Value, _boostQuality.Value);
                StartCoroutine(HighResCapture.CaptureRoutine(request, OnDone));
            }
            if (Input.GetKeyDown(_diagnosticsKey.Value))
            {
                HudController.DumpDiagnostics();
            }
        }

        private void OnDone(CaptureResult result)
        {
            _capturing = false;
            Notification.Show(HighResCapture.Describe(result));
        }
    }
}
