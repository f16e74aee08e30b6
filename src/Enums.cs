namespace Peak4KScreenshot
{
    /// <summary>
    /// The language of the add-on's messages.
    /// </summary>
    public enum UiLanguage
    {
        English,
        Chinese
    }

    /// <summary>
    /// Auto keeps the HUD's own scaling; MatchScreen scales it by render width over screen width.
    /// </summary>
    public enum UiScaleMode
    {
        Auto,
        MatchScreen
    }

    /// <summary>
    /// Applied to the captured pixels before they are saved.
    /// </summary>
    public enum OrientationFix
    {
        None,
        FlipVertical,
        FlipHorizontal,
        Rotate180
    }
}
