/*
 * Handles the meeting list. Rows are Borders tagged with their MeetingNote; they are highlighted
 * on hover and opened on click by loading the note's detail from MeetingStore and switching
 * MainWindow to the detail page. Pending-upload cards are handled the same way as on the home
 * view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SoldeLix.Helpers;
using SoldeLix.Models;
using SoldeLix.Stores;

namespace SoldeLix.Views;

public partial class MeetingListView : UserControl
{
    /// <summary>
    /// These static brushes are shared by every row: entering a row swaps in the two hover brushes,
    /// and leaving restores the white card colours.
    /// </summary>
    private static readonly Brush HoverBg = new SolidColorBrush(Color.FromArgb(0x06, 0x00, 0x00, 0x00));
    private static readonly Brush HoverBorder = new SolidColorBrush(Color.FromArgb(0x1A, 0x00, 0x00, 0x00));
    private static readonly Brush CardBg = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
    private static readonly Brush CardBorder = new SolidColorBrush(Color.FromArgb(0x11, 0x00, 0x00, 0x00));

    public MeetingListView()
    {
        InitializeComponent();
    }

    private void Row_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Border b) { b.Background = HoverBg; b.BorderBrush = HoverBorder; }
    }

    private void Row_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Border b) { b.Background = CardBg; b.BorderBrush = CardBorder; }
    }

    private void Row_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border border && border.Tag is MeetingNote note)
        {
            // Uses the note's own Source, whereas pending uploads below always pass "desktop".
            MeetingStore.Instance.LoadDetailAsync(note.Id, note.Source);
            if (Window.GetWindow(this) is MainWindow main)
                main.NavigateTo("meeting-detail");
        }
    }

    private void Record_Click(object sender, RoutedEventArgs e) => RecordingHelper.EnsureWidgetVisible();

    private async void ViewTranscript_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: PendingUpload { NoteId: int noteId } upload })
        {
            // Navigation waits for the detail load here, and the upload card is dismissed only
            // afterwards.
            await MeetingStore.Instance.LoadDetailAsync(noteId, "desktop");
            if (Window.GetWindow(this) is MainWindow main)
                main.NavigateTo("meeting-detail");
            MeetingStore.Instance.DismissPendingUpload(upload.Id);
        }
    }

    private void DismissUpload_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: PendingUpload upload })
            MeetingStore.Instance.DismissPendingUpload(upload.Id);
    }
}
