/*
 * Renders one camera frame off screen at a chosen size and saves it as a PNG. CaptureRoutine runs
 * as a coroutine with these steps. It resolves the camera and builds a RenderTexture at the output
 * size times SuperSample. It lets HudController hide or re-target the UI and QualityBoost raise
 * settings. It submits a single-camera render request and polls until the camera finishes. It then
 * reads the pixels back, applies orientation flips and a box-filter downscale, encodes PNG, undoes
 * the HUD and quality changes, and writes the file on a worker thread. Every exit path either
 * invokes onDone or queues that call through UnityMainThreadDispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Peak4KScreenshot
{
    /// <summary>
    /// Immutable settings for one capture; Width and Height are the final PNG size, and the render
    /// runs at those times SuperSample before being averaged back down.
    /// </summary>
    public readonly struct CaptureRequest
    {
        public readonly int Width;
        public readonly int Height;
        /// <summary>
        /// Integer multiplier per axis; values above 1 trigger ScaleDown, while 1 keeps the render
        /// size as the output size.
        /// </summary>
        public readonly int SuperSample;
        public readonly bool HideHud;
        /// <summary>
        /// Path without extension; CaptureRoutine appends ".png" to it.
        /// </summary>
        public readonly string OutputPath;
        public readonly OrientationFix Orientation;
        public readonly UiScaleMode UiScale;
        public readonly bool BoostQuality;

        public CaptureRequest(int width, int height, int superSample, bool hideHud,
                              string outputPath,
                              OrientationFix orientation = OrientationFix.None,
                              UiScaleMode uiScale = UiScaleMode.Auto,
                              bool boostQuality = false)
        {
            Width = width;
            Height = height;
            SuperSample = superSample;
            HideHud = hideHud;
            OutputPath = outputPath;
            Orientation = orientation;
            UiScale = uiScale;
            BoostQuality = boostQuality;
        }
    }

    /// <summary>
    /// Outcome passed to onDone; FilePath is set only on success, and Width/Height report the size
    /// reached so far, so a failure after sizing but before downscaling reports the supersampled
    /// size.
    /// </summary>
    public readonly struct CaptureResult
    {
        public readonly bool Success;
        public readonly string FilePath;
        public readonly int Width;
        public readonly int Height;
        public readonly string Error;

        public CaptureResult(bool success, string filePath, int width, int height, string error)
        {
            Success = success;
            FilePath = filePath;
            Width = width;
            Height = height;
            Error = error;
        }
    }

    /// <summary>
    /// 高分辨率截图引擎。
    ///
    /// 采用 RenderPipeline.SubmitRenderRequest + SingleCameraRequest 渲染到自建 RenderTexture，
    /// 再读回像素编码为 PNG。渲染管线管理的相机不能直接设置 targetTexture，
    /// 通过 SubmitRenderRequest 提交可绕开该限制。
    /// </summary>
    public static class HighResCapture
    {
        /// <summary>
        /// Upper bound on frames spent polling isProcessingRenderRequest; reaching it turns the
        /// capture into a timeout failure instead of waiting forever.
        /// </summary>
        private const int MaxWaitFrames = 600;
        /// <summary>
        /// Frames waited unconditionally after submission, before polling starts.
        /// </summary>
        private const int MinWaitFrames = 2;
        private const int CanvasWarmupFrames = 3;   // 隐藏 HUD 后等待 UGUI 重排的帧数
        private const int QualityWarmupFrames = 5;  // 等待 TAA/SSAO 缓冲区填满历史帧的帧数

        public static IEnumerator CaptureRoutine(CaptureRequest request, Action<CaptureResult> onDone)
        {
            Camera cam = ResolveMainCamera();
            if (cam == null)
            {
                var fail = new CaptureResult(false, null, request.Width, request.Height, Lang.Get("Main camera not found", "找不到主相机"));
                onDone?.Invoke(fail);
                yield break;
            }

            // For example, a 1920x1080 request with SuperSample 2 renders at 3840x2160, which
            // ScaleDown later averages back to 1920x1080.
            int renderWidth = request.Width * request.SuperSample;
            int renderHeight = request.Height * request.SuperSample;

            // 与 URP 渲染目标创建方式对齐，确保后处理格式兼容
            var descriptor = new RenderTextureDescriptor(renderWidth, renderHeight)
            {
                graphicsFormat = SystemInfo.GetGraphicsFormat(UnityEngine.Experimental.Rendering.DefaultFormat.LDR),
                depthBufferBits = 24,
                msaaSamples = 1,
                sRGB = true,
                useMipMap = false,
                autoGenerateMips = false
            };

            // Resources and restore handles live outside the try blocks so the later restore and
            // Cleanup steps can reach them whatever stage failed; failure holds the first error
            // message and gates every later stage.
            RenderTexture rt = null;
            Texture2D readback = null;
            List<HudController.CanvasState> hudStates = null;
            QualityBoost.Restore qualityRestore = null;
            string failure = null;

            // ---- 渲染构建（try 块内不能 yield，先同步完成） ----
            var renderRequest = new UniversalRenderPipeline.SingleCameraRequest
            {
                destination = null,
                mipLevel = 0,
                face = CubemapFace.Unknown,
                slice = 0
            };

            try
            {
                rt = new RenderTexture(descriptor)
                {
                    name = "Peak4KScreenshot_RT",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                // Create returning false means no GPU surface was allocated; throwing sends it
                // through the same catch as other setup errors, and rt is still released by
                // Cleanup.
                if (!rt.Create())
                {
                    throw new InvalidOperationException(Lang.Get("Failed to create the RenderTexture", "RenderTexture 创建失败"));
                }

                // 截图前按设置隐藏 HUD，或把 HUD Canvas 交给截图相机渲染
                hudStates = request.HideHud ? HudController.HideAll() : HudController.PrepareForCapture(cam, renderWidth, request.UiScale);

                // 画质增强：临时调整画质设置，截图后恢复
                if (request.BoostQuality)
                {
                    // The returned handle's Dispose puts the settings back; it is kept so the
                    // restore after readback runs even when a later step fails.
                    qualityRestore = QualityBoost.Apply();
                }

                // The destination is set only once rt exists; if setup threw, failure is set and
                // the request is never submitted.
                renderRequest.destination = rt;
            }
            catch (Exception e)
            {
                failure = e.Message;
            }

            // ---- 等待帧：让 UGUI 重排 + TAA/SSAO 积累填充 ----
            if (failure == null)
            {
                // The canvas refresh and waits run only when the HUD is kept, since Camera-mode
                // canvases must be laid out for the capture camera before the render.
                if (!request.HideHud)
                {
                    Canvas.ForceUpdateCanvases();
                    for (int i = 0; i < CanvasWarmupFrames; i++)
                    {
                        yield return null;
                    }
                    Canvas.ForceUpdateCanvases();
                }
                if (request.BoostQuality)
                {
                    for (int i = 0; i < QualityWarmupFrames; i++)
                    {
                        yield return null;
                    }
                }

                // SubmitRenderRequest 渲染管线管理的相机，绕开 "RenderPipelineManager camera" 错误
                RenderPipeline.SubmitRenderRequest(cam, renderRequest);

                // 等两帧后检查渲染是否真正提交（isProcessingRenderRequest）
                for (int i = 0; i < MinWaitFrames; i++)
                {
                    yield return null;
                }

                // waited counts only polling frames; with the two initial frames the longest wait
                // is 602 frames after submission.
                int waited = 0;
                while (cam.isProcessingRenderRequest && waited < MaxWaitFrames)
                {
                    waited++;
                    yield return null;
                }

                // Reaching the cap means the camera still reported a pending request, so the
                // texture is treated as unusable and readback is skipped.
                if (waited >= MaxWaitFrames)
                {
                    failure = Lang.Get("Timed out waiting for the offscreen render", "等待离屏渲染超时");
                }
                else
                {
                    // 等本帧渲染彻底结束后再读回
                    yield return new WaitForEndOfFrame();
                }
            }

            // ---- 读回 + 编码（try 块内不能 yield） ----
            byte[] png = null;
            string finalPath = request.OutputPath + ".png";
            // outW/outH start at the render size and change only when the downscale succeeds, so a
            // result reports the size of the image actually produced.
            int outW = renderWidth;
            int outH = renderHeight;

            if (failure == null)
            {
                try
                {
                    // RGB24 drops alpha; ReadPixels copies from whatever RenderTexture is active,
                    // which is why rt is made active and the previous target put back right after.
                    readback = new Texture2D(renderWidth, renderHeight, TextureFormat.RGB24, false);
                    RenderTexture previous = RenderTexture.active;
                    RenderTexture.active = rt;
                    readback.ReadPixels(new Rect(0, 0, renderWidth, renderHeight), 0, 0);
                    readback.Apply(false);
                    RenderTexture.active = previous;

                    // Orientation is fixed on the full-resolution pixels, before any downscale.
                    ApplyOrientation(readback, request.Orientation);

                    if (request.SuperSample > 1)
                    {
                        // ScaleDown returns a new texture; the supersampled one is destroyed at
                        // once to free its memory.
                        Texture2D scaled = ScaleDown(readback, request.Width, request.Height,
                                                     request.SuperSample);
                        UnityEngine.Object.Destroy(readback);
                        readback = scaled;
                        outW = request.Width;
                        outH = request.Height;
                    }

                    // After encoding the texture is no longer needed, and readback is nulled so
                    // Cleanup does not destroy it a second time.
                    png = readback.EncodeToPNG();
                    UnityEngine.Object.Destroy(readback);
                    readback = null;

                    if (png == null || png.Length == 0)
                    {
                        failure = Lang.Get("PNG encoding failed", "PNG 编码失败");
                    }
                }
                catch (Exception e)
                {
                    failure = e.Message;
                }
            }

            // ---- 恢复 HUD（截图阶段已结束） ----
            HudController.Restore(hudStates);
            // HUD and quality restore run before the failure check, so both are undone on success
            // and on every failure after setup; Restore ignores a null list when setup failed
            // first.
            qualityRestore?.Dispose();

            if (failure != null)
            {
                Log.Error(Lang.Get("Capture failed: " + failure, "截图失败：" + failure));
                // Textures are freed before onDone is told, so the caller never sees live capture
                // resources.
                Cleanup(rt, readback);
                onDone?.Invoke(new CaptureResult(false, null, outW, outH, failure));
                yield break;
            }

            // ---- 写盘：IO 放到后台线程，避免 4K PNG 同步写入卡死 Unity ----
            Cleanup(rt, readback);
            // The textures are freed before the write starts; the worker uses only the png bytes,
            // finalPath and the output size, not Unity objects.
            Task.Run(() =>
            {
                string writeError = null;
                try
                {
                    string dir = Path.GetDirectoryName(finalPath);
                    // An empty directory name means a bare file name, which is written relative to
                    // the current working directory with no directory created.
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    File.WriteAllBytes(finalPath, png);
                }
                catch (Exception e)
                {
                    writeError = e.Message;
                }

                CaptureResult result = writeError == null
                    ? new CaptureResult(true, finalPath, outW, outH, null)
                    : new CaptureResult(false, null, outW, outH, Lang.Get("Failed to write the file: " + writeError, "写盘失败：" + writeError));

                // The result is handed to UnityMainThreadDispatcher rather than reported from the
                // worker thread, so logging and onDone run wherever that queue is drained.
                UnityMainThreadDispatcher.Enqueue(() =>
                {
                    Log.Info(Describe(result));
                    onDone?.Invoke(result);
                });
            });
        }

        /// <summary>
        /// The message that tells the player where the screenshot went or why it failed.
        /// </summary>
        internal static string Describe(CaptureResult result)
        {
            return result.Success
                ? Lang.Get($"Screenshot saved: {result.FilePath} ({result.Width}x{result.Height})", $"截图已保存：{result.FilePath} ({result.Width}x{result.Height})")
                : Lang.Get("Capture failed: " + result.Error, "截图失败：" + result.Error);
        }

        /// <summary>
        /// Release frees the GPU surface and Destroy removes the RenderTexture object; either
        /// argument may be null.
        /// </summary>
        private static void Cleanup(RenderTexture rt, Texture2D readback)
        {
            if (readback != null)
            {
                UnityEngine.Object.Destroy(readback);
            }
            if (rt != null)
            {
                rt.Release();
                UnityEngine.Object.Destroy(rt);
            }
        }

        /// <summary>
        /// 通过反射读取游戏 MainCamera 单例上的相机作为渲染目标，
        /// 失败时回退到 Camera.main。
        /// </summary>
        private static Camera ResolveMainCamera()
        {
            try
            {
                // Type.GetType returns null rather than throwing when the type is absent, which
                // drops straight to the Camera.main fallback.
                Type cameraType = Type.GetType("MainCamera, Assembly-CSharp");
                if (cameraType != null)
                {
                    var instanceField = cameraType.GetField("instance",
                        BindingFlags.Public | BindingFlags.Static);
                    object mc = instanceField?.GetValue(null);
                    if (mc != null)
                    {
                        var camField = cameraType.GetField("cam",
                            BindingFlags.Public |
                            BindingFlags.NonPublic |
                            BindingFlags.Instance);
                        // The extra c != null uses Unity's overloaded check, so a destroyed camera
                        // still stored in the field falls through to Camera.main.
                        if (camField?.GetValue(mc) is Camera c && c != null)
                        {
                            return c;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning(Lang.Get("Failed to resolve MainCamera via reflection: " + e.Message, "反射获取 MainCamera 失败：" + e.Message));
            }
            return Camera.main;
        }

        private static void ApplyOrientation(Texture2D tex, OrientationFix fix)
        {
            // Any other value, including None, leaves the pixels untouched; Rotate180 is both
            // flips applied in turn.
            switch (fix)
            {
                case OrientationFix.FlipVertical:
                    FlipRows(tex);
                    break;
                case OrientationFix.FlipHorizontal:
                    FlipColumns(tex);
                    break;
                case OrientationFix.Rotate180:
                    FlipRows(tex);
                    FlipColumns(tex);
                    break;
            }
        }

        /// <summary>
        /// Row y of the result takes row h-1-y of the source; for h = 4, rows 0..3 come from 3..0.
        /// Whole rows are block-copied because GetPixels stores rows one after another.
        /// </summary>
        private static void FlipRows(Texture2D tex)
        {
            int w = tex.width;
            int h = tex.height;
            Color[] src = tex.GetPixels();
            Color[] dst = new Color[src.Length];
            for (int y = 0; y < h; y++)
            {
                Array.Copy(src, (h - 1 - y) * w, dst, y * w, w);
            }
            tex.SetPixels(dst);
            tex.Apply(false);
        }

        /// <summary>
        /// Pixel x of each row takes pixel w-1-x of the same row, so for w = 3 the order 0,1,2
        /// becomes 2,1,0.
        /// </summary>
        private static void FlipColumns(Texture2D tex)
        {
            int w = tex.width;
            int h = tex.height;
            Color[] src = tex.GetPixels();
            Color[] dst = new Color[src.Length];
            for (int y = 0; y < h; y++)
            {
                int rowStart = y * w;
                for (int x = 0; x < w; x++)
                {
                    dst[rowStart + x] = src[rowStart + (w - 1 - x)];
                }
            }
            tex.SetPixels(dst);
            tex.Apply(false);
        }

        /// <summary>
        /// Box filter: each output pixel is the mean of a factor-by-factor block starting at
        /// (x*factor, y*factor). With factor 2, output (1,0) averages source pixels (2,0), (3,0),
        /// (2,1) and (3,1). Alpha is not carried over; the three-argument Color sets it to 1.
        /// </summary>
        private static Texture2D ScaleDown(Texture2D source, int targetWidth, int targetHeight, int factor)
        {
            Color[] src = source.GetPixels();
            int sourceWidth = source.width;
            Color[] dst = new Color[targetWidth * targetHeight];

            for (int y = 0; y < targetHeight; y++)
            {
                for (int x = 0; x < targetWidth; x++)
                {
                    float r = 0f, g = 0f, b = 0f;
                    int count = 0;
                    for (int fy = 0; fy < factor; fy++)
                    {
                        int srcY = y * factor + fy;
                        // Block pixels past the source edge are skipped, so a block partly outside
                        // is averaged over the pixels that exist.
                        if (srcY >= source.height)
                        {
                            continue;
                        }
                        for (int fx = 0; fx < factor; fx++)
                        {
                            int srcX = x * factor + fx;
                            if (srcX >= sourceWidth)
                            {
                                continue;
                            }
                            Color c = src[srcY * sourceWidth + srcX];
                            r += c.r;
                            g += c.g;
                            b += c.b;
                            count++;
                        }
                    }
                    // A block wholly outside the source leaves zero sums; forcing count to 1 turns
                    // it into black instead of a division by zero.
                    if (count == 0)
                    {
                        count = 1;
                    }
                    dst[y * targetWidth + x] = new Color(r / count, g / count, b / count);
                }
            }

            var result = new Texture2D(targetWidth, targetHeight, TextureFormat.RGB24, false);
            result.SetPixels(dst);
            result.Apply(false);
            return result;
        }
    }
}
