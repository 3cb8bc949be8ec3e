namespace NorviRia.Api;

/// <summary>The app window as the players see it: native child windows that mpv draws into, placed over the UI.</summary>
internal interface IWindowHost
{
    /// <summary>A new hidden video panel; its handle, or zero when none could be made.</summary>
    IntPtr AddVideoPanel();

    void RemoveVideoPanel(IntPtr panel);

    /// <summary>Places a panel at a rectangle given in the UI's CSS pixels (x, y, w, h) of a viewport vw × vh; a zero size hides it.</summary>
    void PlaceVideoPanel(IntPtr panel, double x, double y, double w, double h, double vw, double vh);
}
