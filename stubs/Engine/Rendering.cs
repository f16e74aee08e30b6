// Stand-in for Unity's rendering and UI namespaces (UnityEngine.Experimental.Rendering,
// UnityEngine.Rendering, UnityEngine.Rendering.Universal, UnityEngine.UI) and for TextMeshPro
// (TMPro). The renderer paints a plain picture of the view; texts print what they show.
using System;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.UI;

namespace UnityEngine.Experimental.Rendering
{
    public enum DefaultFormat
    {
        LDR,
        HDR
    }

    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 29,
        R16G16B16A16_SFloat = 48
    }
}

namespace UnityEngine.Rendering
{
    public static class RenderPipeline
    {
        /// <summary>
        /// Stands in for the renderer. It paints the request's destination with a gradient (red
        /// rising left to right, green rising bottom to top) and draws each enabled root Canvas
        /// that renders to this camera as a white square of 100 x its CanvasScaler's scaleFactor
        /// pixels at the bottom left. Overlay canvases are not in it, as in Unity.
        /// </summary>
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data)
        {
            if (!(data is Universal.UniversalRenderPipeline.SingleCameraRequest request) || request.destination == null)
            {
                return;
            }
            float hud = 0f;
            foreach (Canvas canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (canvas.enabled && canvas.isRootCanvas && canvas.renderMode == RenderMode.ScreenSpaceCamera && canvas.worldCamera == camera)
                {
                    CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
                    hud = Math.Max(hud, 100f * (scaler != null ? scaler.scaleFactor : 1f));
                }
            }
            RenderTexture rt = request.destination;
            for (int y = 0; y < rt.height; y++)
            {
                for (int x = 0; x < rt.width; x++)
                {
                    rt.Pixels[y * rt.width + x] = x < hud && y < hud
                        ? new Color(1f, 1f, 1f)
                        : new Color(x / (float)Math.Max(1, rt.width - 1), y / (float)Math.Max(1, rt.height - 1), 0f);
                }
            }
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipeline
    {
        public class SingleCameraRequest
        {
            public RenderTexture destination;
            public int mipLevel;
            public CubemapFace face = CubemapFace.Unknown;
            public int slice;
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight,
            Expand,
            Shrink
        }

        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
    }

    /// <summary>
    /// Both texts derive from it, as in Unity; here it holds their text, which it prints in place
    /// of the screen.
    /// </summary>
    public class MaskableGraphic : Behaviour
    {
        private string _text;

        public string text
        {
            get => _text;
            set => Console.WriteLine("[screen] " + (_text = value));
        }
    }

    public class Text : MaskableGraphic
    {
        public Font font { get; set; }
        public int fontSize { get; set; }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public class TextMeshProUGUI : UnityEngine.UI.MaskableGraphic
    {
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
    }
}
