/*
 * Drives the screenshot plug-in end to end and checks what it saves and shows. The constructor
 * moves into a fresh temp folder, resets the frame loop and the language, and builds the scene.
 * Start then writes the config and loads the plug-in, and Program.Run plays key presses through
 * frames. Assertions read the saved image with ReadPng and look up scene objects by name with
 * Find. Every relative path (config, Screenshots, Blocked) therefore lands in the temp folder, and
 * Dispose deletes it.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Peak4KScreenshot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test builds the host's scene in a folder of its own, writes the .cfg a user would edit,
/// loads the plug-in as the host does and presses keys through the host's frame loop. The
/// stand-in's scene is static, so the tests share one class and run one at a time.
/// </summary>
public class PluginTests : IDisposable
{
    /// <summary>
    /// Settings appended to this string by later tests still fall under the [Capture] section.
    /// </summary>
    private const string Small = "[Capture]\nWidth = 240\nHeight = 135\n";
    private static readonly byte[] White = { 255, 255, 255 };
    /// <summary>
    /// Field initializers run before the constructor body, so this still records the folder from
    /// before the move.
    /// </summary>
    private readonly string _previousFolder = Directory.GetCurrentDirectory();
    private readonly string _folder = Directory.CreateTempSubdirectory("peak4k").FullName;

    public PluginTests()
    {
        // Set first, so the scene and the plug-in resolve their relative paths inside this test's
        // folder.
        Directory.SetCurrentDirectory(_folder);
        FrameLoop.Reset();
        // The language is static and one test switches it to Chinese, so each test sets it back.
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
        Program.BuildScene();
    }

    public void Dispose()
    {
        // The working directory is moved out of _folder before _folder is deleted recursively with
        // everything the test wrote.
        Directory.SetCurrentDirectory(_previousFolder);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void CaptureSavesThePngWithTheHudAndShowsTheSavedFile()
    {
        Start(Small);
        // Run reads key names line by line from the reader; here a single F9 press triggers the
        // capture.
        Program.Run(new StringReader("F9\n"));

        var png = ReadPng();
        Assert.Equal((240, 135), (png.width, png.height));
        // ReadPng rows run top first, so row 134 - 50 is 50 pixels up from the bottom, where the
        // HUD's white should appear.
        Assert.Equal(White, png.pixel(50, 134 - 50));
        Assert.Equal(new byte[] { 255, 0, 0 }, png.pixel(239, 134));
        Canvas hud = Find<Canvas>("HUD");
        // After the capture the HUD canvas must be back in its original overlay setup.
        Assert.Equal((RenderMode.ScreenSpaceOverlay, null, 100f, false, 0),
                     (hud.renderMode, hud.worldCamera, hud.planeDistance, hud.overrideSorting, hud.sortingOrder));
        var shown = Find<TextMeshProUGUI>("Peak4KScreenshot_NotificationText");
        Assert.Same(Program.GameFont, shown.font);
        // The shown path is the relative one Directory.GetFiles returns, followed by the size.
        Assert.Equal($"Screenshot saved: {Directory.GetFiles("Screenshots").Single()} (240x135)", shown.text);
        // The loader writes back the setting it was not given, with its default.
        Assert.Contains("HideHud = False", File.ReadAllText("BepInEx/config/Peak4KScreenshot.cfg"));
    }

    [Fact]
    public void HideHudLeavesTheHudOutAndEnablesItAgain()
    {
        Start(Small + "HideHud = true\n");
        FrameLoop.Press(KeyCode.F9);
        // One frame leaves the capture half done, which is when the HUD must be hidden.
        FrameLoop.Step();
        Assert.False(Find<Canvas>("HUD").enabled);
        // An empty reader lets the capture run its remaining frames.
        Program.Run(new StringReader(""));

        Assert.NotEqual(White, ReadPng().pixel(50, 134 - 50));
        Assert.True(Find<Canvas>("HUD").enabled);
    }

    [Fact]
    public void SuperSampleBoxFiltersDownToTheSetSize()
    {
        Start("[Capture]\nWidth = 8\nHeight = 4\nSuperSample = 2\nHideHud = true\n");
        Program.Run(new StringReader("F9\n"));

        // The render is 16x8: output pixel x averages render columns 2x and 2x+1 of x / 15.
        var png = ReadPng();
        Assert.Equal((8, 4), (png.width, png.height));
        for (int x = 0; x < 8; x++)
        {
            // Red for output column x is ((2x + 2x + 1) / 2) / 15 = (4x + 1) / 30; x = 7 gives 255
            // * 29 / 30 ≈ 246.5, and the ±1 allows for rounding.
            Assert.InRange(png.pixel(x, 0)[0], 255 * (4 * x + 1) / 30.0 - 1, 255 * (4 * x + 1) / 30.0 + 1);
        }
        for (int row = 0; row < 4; row++)
        {
            // PNG row 0 is the top, so row counts down from render y = 3. Green is (4y + 1) / 14
            // over the 8 render rows; row 0 gives 255 * 13 / 14 ≈ 236.8.
            int y = 3 - row;
            Assert.InRange(png.pixel(0, row)[1], 255 * (4 * y + 1) / 14.0 - 1, 255 * (4 * y + 1) / 14.0 + 1);
        }
    }

    [Theory]
    [InlineData(OrientationFix.None, true, true)]
    [InlineData(OrientationFix.FlipVertical, true, false)]
    [InlineData(OrientationFix.FlipHorizontal, false, true)]
    [InlineData(OrientationFix.Rotate180, false, false)]
    public void OrientationFixMovesTheGradient(OrientationFix fix, bool redRisesRight, bool greenRisesUp)
    {
        Start(Small + "HideHud = true\nOrientation = " + fix + "\n");
        Program.Run(new StringReader("F9\n"));

        var png = ReadPng();
        // Row 67 and column 120 sit mid-image. Rising up means the top row (0) is greener than the
        // bottom row (134).
        Assert.Equal(redRisesRight, png.pixel(239, 67)[0] > png.pixel(0, 67)[0]);
        Assert.Equal(greenRisesUp, png.pixel(120, 0)[1] > png.pixel(120, 134)[1]);
    }

    [Fact]
    public void MatchScreenScalesTheHudAndPutsTheScalersBack()
    {
        // Created before the plug-in loads and without a CanvasScaler, so the last assertion shows
        // that the scaler added for the capture is removed again.
        new GameObject("Popup").AddComponent<Canvas>();
        Start(Small + "UiScale = MatchScreen\n");
        Program.Run(new StringReader("F9\n"));

        // 100 x 240 / 1920 = 12.5 pixels, for the HUD's own scaler and the one added to Popup.
        var png = ReadPng();
        // With 12.5 pixels of white, pixel 12 falls inside the box and pixel 13 outside it.
        Assert.Equal(White, png.pixel(12, 134 - 12));
        Assert.NotEqual(White, png.pixel(13, 134 - 13));
        var scaler = Find<CanvasScaler>("HUD");
        Assert.Equal((CanvasScaler.ScaleMode.ScaleWithScreenSize, 1f), (scaler.uiScaleMode, scaler.scaleFactor));
        Assert.Null(Find<Canvas>("Popup").GetComponent<CanvasScaler>());
    }

    [Fact]
    public void BoostQualityRaisesTheSettingsDuringTheCaptureOnly()
    {
        // Low starting values make both the raise during the capture and the restore after it
        // observable.
        QualitySettings.lodBias = 1f;
        QualitySettings.maximumLODLevel = 2;
        QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
        QualitySettings.globalTextureMipmapLimit = 1;
        Start(Small + "BoostQuality = true\n");
        FrameLoop.Press(KeyCode.F9);
        FrameLoop.Step();

        Assert.True(QualitySettings.lodBias > 1f);
        Assert.Equal((0, AnisotropicFiltering.ForceEnable, 0),
                     (QualitySettings.maximumLODLevel, QualitySettings.anisotropicFiltering, QualitySettings.globalTextureMipmapLimit));
        Program.Run(new StringReader(""));
        // Each setting must return to exactly its value from before the capture.
        Assert.Equal((1f, 2, AnisotropicFiltering.Disable, 1),
                     (QualitySettings.lodBias, QualitySettings.maximumLODLevel, QualitySettings.anisotropicFiltering, QualitySettings.globalTextureMipmapLimit));
        Assert.Single(Directory.GetFiles("Screenshots"));
    }

    [Fact]
    public void DiagnosticsKeyLogsEveryCanvas()
    {
        Start(Small);
        var log = new StringWriter();
        TextWriter console = Console.Out;
        // Captures the plug-in's log; the finally block restores the console even if Run throws.
        Console.SetOut(log);
        try
        {
            Program.Run(new StringReader("F10\n"));
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Contains("Scene canvas count: 3", log.ToString());
        Assert.All(new[] { "HUD", "HUD_Nested", "WorldLabel" }, name => Assert.Contains($"'{name}' mode=", log.ToString()));
    }

    [Fact]
    public void SimplifiedChineseGameShowsChineseMessages()
    {
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.SimplifiedChinese;
        Start(Small);
        Program.Run(new StringReader("F9\n"));

        // The prefix uses a full-width colon.
        Assert.StartsWith("截图已保存：", Find<TextMeshProUGUI>("Peak4KScreenshot_NotificationText").text);
    }

    [Theory]
    [InlineData(true, "", "Main camera not found")]
    [InlineData(false, "SuperSample = 0\n", "Failed to create the RenderTexture")]
    [InlineData(false, "OutputFolder = Blocked\n", "Failed to write the file")]
    public void FailedCaptureShowsTheErrorAndLeavesTheHud(bool destroyCamera, string settings, string error)
    {
        if (destroyCamera)
        {
            UnityEngine.Object.Destroy(MainCamera.instance.gameObject);
        }
        // A plain file named Blocked means the output folder cannot be created under that name.
        // The file is written in every case but only matters for that row.
        File.WriteAllText("Blocked", "");
        Start(Small + settings);
        Program.Run(new StringReader("F9\n"));

        Assert.StartsWith("Capture failed: " + error, Find<TextMeshProUGUI>("Peak4KScreenshot_NotificationText").text);
        Canvas hud = Find<Canvas>("HUD");
        Assert.Equal((true, RenderMode.ScreenSpaceOverlay), (hud.enabled, hud.renderMode));
        // Searches every subfolder, so no PNG may exist anywhere in the test folder.
        Assert.Empty(Directory.GetFiles(".", "*.png", SearchOption.AllDirectories));
    }

    [Fact]
    public void CaptureKeyDuringACaptureStartsNoSecond()
    {
        Start(Small);
        // The second F9 arrives while the first capture is still running and must start nothing.
        Program.Run(new StringReader("F9\nF9\n"));

        Assert.Single(Directory.GetFiles("Screenshots"));
        Assert.Equal(RenderMode.ScreenSpaceOverlay, Find<Canvas>("HUD").renderMode);
    }

    private static void Start(string settings)
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/Peak4KScreenshot.cfg", settings);
        Program.LoadPlugin();
    }

    private static T Find<T>(string name) where T : UnityEngine.Object
    {
        // Single throws if the name is missing or shared, so every lookup also asserts uniqueness.
        return UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single(o => o.name == name);
    }

    /// <summary>
    /// Reads the one PNG saved: an 8-bit RGB image whose rows, top first, are unfiltered.
    /// </summary>
    private static (int width, int height, Func<int, int, byte[]> pixel) ReadPng()
    {
        byte[] png = File.ReadAllBytes(Directory.GetFiles("Screenshots").Single());
        var data = new MemoryStream();
        // Chunks start after the 8-byte signature; each is a 4-byte length, a 4-byte type, the
        // data and a 4-byte CRC, hence the step of 12 + length.
        for (int at = 8; at < png.Length; at += 12 + BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at)))
        {
            if (png.AsSpan(at + 4, 4).SequenceEqual("IDAT"u8))
            {
                data.Write(png, at + 8, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at)));
            }
        }
        data.Position = 0;
        var rows = new MemoryStream();
        // IDAT chunks together form one zlib stream.
        new ZLibStream(data, CompressionMode.Decompress).CopyTo(rows);
        // IHDR's width and height sit at bytes 16 and 20: signature 8, length 4, type 4.
        int width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16));
        int height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
        // Each row is 3 bytes per pixel plus one filter byte; width 240 gives 721.
        int stride = width * 3 + 1;
        byte[] raw = rows.ToArray();
        // A different pixel format or a filtered layout would change this length and fail here.
        Assert.Equal(stride * height, raw.Length);
        // The leading + 1 skips the row's filter byte.
        return (width, height, (x, y) => raw.AsSpan(y * stride + 1 + x * 3, 3).ToArray());
    }
}
