namespace SoldeLix.Helpers;

public static class RecordingHelper
{
    /// <summary>
    /// Show the recording widget if it's hidden.
    /// </summary>
    public static void EnsureWidgetVisible()
    {
        // Called before the widget exists this does nothing, so it cannot create the widget.
        if (App.Widget == null) return;
        if (!App.Widget.IsVisible) App.Widget.Show();
    }
}
