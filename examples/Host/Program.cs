// Stands in for BepInEx and the game: it builds a small scene, loads the plug-in the way BepInEx
// does and runs frames, about 60 a second. Each line on standard input is a key pressed in the
// next frame; at the end of input it runs on until no coroutine is left, then two seconds more
// for the write. --language NAME sets the game's language setting.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Peak4KScreenshot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    private const int FrameMilliseconds = 16;
    private const int FramesAfterInput = 120;

    /// <summary>
    /// The game's TextMeshPro font, loaded once.
    /// </summary>
    public static readonly TMP_FontAsset GameFont = new TMP_FontAsset { name = "GameFont" };

    public static void Main(string[] args)
    {
        int language = Array.IndexOf(args, "--language");
        if (language >= 0)
        {
            LocalizedText.CURRENT_LANGUAGE = Enum.Parse<LocalizedText.Language>(args[language + 1]);
        }
        BuildScene();
        LoadPlugin();
        Run(Console.In);
    }

    /// <summary>
    /// The camera, a HUD overlay canvas with a scaler, a nested canvas and a text under it, a
    /// world-space canvas and the game's font swapper.
    /// </summary>
    public static void BuildScene()
    {
        var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        MainCamera.instance = cameraObject.AddComponent<MainCamera>();
        MainCamera.instance.cam = cameraObject.AddComponent<Camera>();

        var hud = new GameObject("HUD") { layer = 5 };
        hud.AddComponent<Canvas>();
        hud.AddComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        var nested = new GameObject("HUD_Nested") { layer = 5 };
        nested.transform.SetParent(hud.transform);
        nested.AddComponent<Canvas>();
        var label = new GameObject("HUD_Label") { layer = 5 };
        label.transform.SetParent(nested.transform);
        label.AddComponent<TextMeshProUGUI>().font = GameFont;

        new GameObject("WorldLabel").AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;

        FontFallbackSwapper.instance = new GameObject("FontFallbackSwapper").AddComponent<FontFallbackSwapper>();
        FontFallbackSwapper.instance.mainBaseFont = GameFont;
    }

    /// <summary>
    /// As BepInEx loads a plug-in: a GameObject of its own, and the plug-in added to it.
    /// </summary>
    public static void LoadPlugin()
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    public static void Run(TextReader input)
    {
        var lines = new ConcurrentQueue<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                lines.Enqueue(line.Trim());
            }
        }) { IsBackground = true };
        reader.Start();

        int idleFrames = 0;
        while (idleFrames < FramesAfterInput)
        {
            if (lines.TryDequeue(out string name))
            {
                if (Enum.TryParse(name, out KeyCode key) && Enum.IsDefined(key))
                {
                    FrameLoop.Press(key);
                }
                else
                {
                    Console.WriteLine($"'{name}' is not a key name; skipped.");
                }
            }
            FrameLoop.Step();
            Thread.Sleep(FrameMilliseconds);
            idleFrames = !reader.IsAlive && lines.IsEmpty && !FrameLoop.HasCoroutines ? idleFrames + 1 : 0;
        }
    }
}
