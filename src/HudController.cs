/*
 * Switches the scene's root UI canvases into the state a capture needs and puts them back
 * afterwards. HideAll disables them. PrepareForCapture instead moves screen-space overlay canvases
 * into camera mode on the capture camera, optionally forcing a constant scale factor. Both return
 * CanvasState snapshots taken before any change. Restore replays those snapshots and removes
 * scalers that were added, so each returned list must go to Restore. FindUiCanvases supplies the
 * candidate canvases to both.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Peak4KScreenshot
{
    /// <summary>
    /// HUD 控制器。
    ///
    /// HUD 内容几乎全部用 UGUI(Canvas)渲染,因此 Renderer.enabled 完全无效。
    /// 方案:
    ///   截图阶段:把 ScreenSpaceOverlay 的 Canvas 转成 ScreenSpaceCamera 渲染模式并交给截图相机,
    ///            使 HUD 成为离屏渲染的一部分,从而随渲染一起出现在 PNG 里。
    ///   恢复阶段:截图完成后还原原本的渲染模式与相机。
    /// 这样截图可以同时包含 HUD(默认)与无 HUD(隐藏)两种画面,互不干扰游戏内画面。
    /// </summary>
    public static class HudController
    {
        /// <summary>
        /// Canvases whose names start with this prefix are excluded from every hide or convert
        /// pass.
        /// </summary>
        private const string OwnCanvasPrefix = "Peak4KScreenshot_";

        /// <summary>
        /// 隐藏模式:直接禁用所有非 WorldSpace 的根 Canvas。
        /// </summary>
        public static List<CanvasState> HideAll()
        {
            var states = new List<CanvasState>();
            foreach (Canvas canvas in FindUiCanvases())
            {
                if (canvas.enabled && canvas.renderMode != RenderMode.WorldSpace)
                {
                    // The snapshot is taken before the canvas is disabled, so Restore sets enabled
                    // back to true; canvases already disabled are neither recorded nor touched.
                    states.Add(new CanvasState(canvas, null, canvas.GetComponent<CanvasScaler>()));
                    canvas.enabled = false;
                }
            }
            Log.Info(Lang.Get($"Disabled {states.Count} UI canvases", $"已关闭 {states.Count} 个 UI Canvas"));
            return states;
        }

        /// <summary>
        /// HUD-on 模式:把所有 Canvas 转为 Camera 模式并挂到截图相机上,
        /// 这样截图确实包含 HUD(而不只是黑掉)。
        /// </summary>
        /// <param name="uiScale">UI 缩放模式:截图时的 UGUI 缩放策略(Auto/MatchScreen)</param>
        /// <param name="renderWidth">渲染宽度(用于 UI 缩放模式的缩放因子计算)</param>
        public static List<CanvasState> PrepareForCapture(Camera camera, int renderWidth, UiScaleMode uiScale)
        {
            var states = new List<CanvasState>();
            // Without a camera nothing is converted, and the empty list makes Restore a no-op.
            if (camera == null)
            {
                return states;
            }

            // 让 HUD 贴近相机近裁面,以便相机能渲染到它。
            float planeDistance = Mathf.Max(camera.nearClipPlane * 2f, 0.5f);

            // UI 缩放因子 = 渲染分辨率 / 屏幕分辨率
            float scaleFactor = (uiScale == UiScaleMode.MatchScreen)
                ? (float)renderWidth / Mathf.Max(1, Screen.width)
                : 1f;

            foreach (Canvas canvas in FindUiCanvases())
            {
                if (!canvas.enabled || canvas.renderMode == RenderMode.WorldSpace)
                {
                    continue;
                }
                // Only overlay canvases are converted; canvases already in ScreenSpaceCamera mode
                // keep their own camera and are not recorded.
                if (canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    continue;
                }

                CanvasScaler addedScaler = null;
                CanvasScaler existingScaler = canvas.GetComponent<CanvasScaler>();

                try
                {
                    // 先记录改动前的状态
                    var original = new CanvasState(canvas, null, existingScaler);

                    // UI 缩放模式:在 Camera 模式下强制按当前渲染分辨率缩放 UI
                    if (uiScale == UiScaleMode.MatchScreen)
                    {
                        // An existing scaler is overwritten in place, its prior values kept in
                        // original; a canvas without one gets a new scaler, remembered so Restore
                        // can destroy it.
                        if (existingScaler != null)
                        {
                            existingScaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                            // scaleFactor is renderWidth over the screen width, with the width
                            // clamped to at least 1; a 3840-wide render on a 1920-wide screen
                            // gives 2.
                            existingScaler.scaleFactor = scaleFactor;
                        }
                        else
                        {
                            addedScaler = canvas.gameObject.AddComponent<CanvasScaler>();
                            addedScaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                            addedScaler.scaleFactor = scaleFactor;
                            addedScaler.referencePixelsPerUnit = 100f;
                        }
                    }

                    // When a scaler was added, a fresh snapshot carries it; the canvas settings
                    // are still unchanged here, so both snapshots record the same render state.
                    // The entry is stored before the render mode changes, so if one of those
                    // assignments throws, Restore still reverts the canvas.
                    states.Add(addedScaler != null ? new CanvasState(canvas, addedScaler, existingScaler) : original);

                    canvas.renderMode = RenderMode.ScreenSpaceCamera;
                    canvas.worldCamera = camera;
                    // planeDistance is the larger of twice the near clip and 0.5: a near plane of
                    // 0.3 gives 0.6, one of 0.1 gives 0.5.
                    canvas.planeDistance = planeDistance;
                    canvas.overrideSorting = true;
                    canvas.sortingOrder = 32767; // 确保 HUD 盖在 3D 画面之上
                }
                catch (Exception e)
                {
                    // A failing canvas is logged and its added scaler destroyed; the loop
                    // continues with the remaining canvases.
                    Log.Warning(Lang.Get("Failed to process canvas '" + canvas.name + "': " + e.Message, "处理 Canvas '" + canvas.name + "' 失败: " + e.Message));
                    if (addedScaler != null)
                    {
                        UnityEngine.Object.Destroy(addedScaler);
                    }
                }
            }
            Log.Info(Lang.Get($"Converted {states.Count} canvases to Camera mode (UI scale mode: {uiScale})", $"已转换 {states.Count} 个 Canvas 为 Camera 模式，UI缩放模式={uiScale}"));
            return states;
        }

        public static void Restore(List<CanvasState> states)
        {
            if (states == null)
            {
                return;
            }
            foreach (CanvasState state in states)
            {
                // Canvas == null is Unity's check for a destroyed object; such entries are
                // skipped.
                if (state.Canvas == null)
                {
                    continue;
                }
                try
                {
                    // 还原原有 CanvasScaler 的被改动属性(仅在 Canvas 原本有 Scaler 时)
                    if (state.ExistingScaler != null)
                    {
                        // All six recorded scaler properties are written back, not only the two
                        // that PrepareForCapture changes.
                        state.ExistingScaler.uiScaleMode = state.ExistingScaleMode;
                        state.ExistingScaler.scaleFactor = state.ExistingScaleFactor;
                        state.ExistingScaler.referenceResolution = state.ExistingReferenceResolution;
                        state.ExistingScaler.screenMatchMode = state.ExistingMatchMode;
                        state.ExistingScaler.matchWidthOrHeight = state.ExistingMatchWidthOrHeight;
                        state.ExistingScaler.referencePixelsPerUnit = state.ExistingReferencePixelsPerUnit;
                    }

                    state.Canvas.overrideSorting = state.OverrideSorting;
                    state.Canvas.sortingOrder = state.SortingOrder;
                    // For entries from HideAll, only the enabled flag differs from the current
                    // state; the other writes set values the canvas already has.
                    state.Canvas.renderMode = state.Mode;
                    state.Canvas.worldCamera = state.WorldCamera;
                    state.Canvas.planeDistance = state.PlaneDistance;
                    state.Canvas.enabled = state.Enabled;
                }
                catch (Exception)
                {
                    // 单个 Canvas 销毁等边界情况忽略
                }

                // Added scalers are destroyed even when reverting the canvas threw.
                if (state.AddedScaler != null)
                {
                    UnityEngine.Object.Destroy(state.AddedScaler);
                }
            }
            // Clearing the list makes a second Restore on the same list do nothing.
            states.Clear();
        }

        private static IEnumerable<Canvas> FindUiCanvases()
        {
            // This overload excludes inactive objects, so canvases on inactive GameObjects are
            // never hidden or converted.
            Canvas[] all = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            foreach (Canvas canvas in all)
            {
                // Nested canvases are skipped because they follow their root canvas's render mode;
                // changing the root covers them.
                if (canvas == null || !canvas.isRootCanvas)
                {
                    continue;
                }
                // 跳过 Mod 自己创建的 Canvas
                if (canvas.name.StartsWith(OwnCanvasPrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                yield return canvas;
            }
        }

        /// <summary>
        /// Logs every canvas found, nested ones and the mod's own included, with its mode, camera,
        /// layer and pixel size; it changes nothing.
        /// </summary>
        public static void DumpDiagnostics()
        {
            Canvas[] all = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Log.Info(Lang.Get($"Scene canvas count: {all.Length}", $"场景 Canvas 总数: {all.Length}"));
            foreach (Canvas c in all)
            {
                if (c == null)
                {
                    continue;
                }
                string hasScaler = c.GetComponent<CanvasScaler>() != null ? Lang.Get("hasScaler", "有Scaler") : Lang.Get("noScaler", "无Scaler");
                string wc = c.worldCamera != null ? c.worldCamera.name : "null";
                Log.Info($"  '{c.name}' mode={c.renderMode} root={c.isRootCanvas} " +
                         $"enabled={c.enabled} active={c.gameObject.activeInHierarchy} " +
                         $"layer={c.gameObject.layer} camera={wc} {hasScaler} " +
                         $"size={c.pixelRect.width}x{c.pixelRect.height}");
            }
        }

        /// <summary>
        /// Snapshot of a canvas taken at construction; it must be built before any change to the
        /// canvas, since Restore writes these values back as they are.
        /// </summary>
        public readonly struct CanvasState
        {
            public readonly Canvas Canvas;
            // 改动前的渲染设置
            public readonly RenderMode Mode;
            public readonly Camera WorldCamera;
            public readonly float PlaneDistance;
            public readonly bool Enabled;
            public readonly bool OverrideSorting;
            public readonly int SortingOrder;
            // Mod 为 Canvas 新增的 CanvasScaler(如有)
            public readonly CanvasScaler AddedScaler;
            // Canvas 已有的 CanvasScaler(如有)与其改动前的属性
            public readonly CanvasScaler ExistingScaler;
            public readonly CanvasScaler.ScaleMode ExistingScaleMode;
            public readonly float ExistingScaleFactor;
            public readonly Vector2 ExistingReferenceResolution;
            public readonly CanvasScaler.ScreenMatchMode ExistingMatchMode;
            public readonly float ExistingMatchWidthOrHeight;
            public readonly float ExistingReferencePixelsPerUnit;

            public CanvasState(Canvas canvas, CanvasScaler addedScaler, CanvasScaler existingScaler)
            {
                Canvas = canvas;
                Mode = canvas.renderMode;
                WorldCamera = canvas.worldCamera;
                PlaneDistance = canvas.planeDistance;
                Enabled = canvas.enabled;
                OverrideSorting = canvas.overrideSorting;
                SortingOrder = canvas.sortingOrder;
                AddedScaler = addedScaler;

                ExistingScaler = existingScaler;
                if (existingScaler != null)
                {
                    ExistingScaleMode = existingScaler.uiScaleMode;
                    ExistingScaleFactor = existingScaler.scaleFactor;
                    ExistingReferenceResolution = existingScaler.referenceResolution;
                    ExistingMatchMode = existingScaler.screenMatchMode;
                    ExistingMatchWidthOrHeight = existingScaler.matchWidthOrHeight;
                    ExistingReferencePixelsPerUnit = existingScaler.referencePixelsPerUnit;
                }
                else
                {
                    // These defaults only fill the fields; Restore reads the scaler values only
                    // when ExistingScaler is set.
                    ExistingScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                    ExistingScaleFactor = 1f;
                    ExistingReferenceResolution = Vector2.zero;
                    ExistingMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                    ExistingMatchWidthOrHeight = 0.5f;
                    ExistingReferencePixelsPerUnit = 100f;
                }
            }
        }
    }
}
