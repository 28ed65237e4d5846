/*
 * Handles one meeting's detail page: it returns through the MainWindow it was given and toggles
 * action items through MeetingStore.
 */
using System.Windows;
using System.Windows.Controls;
using SoldeLix.Models;
using SoldeLix.Stores;

namespace SoldeLix.Views;

public partial class MeetingDetailView : UserControl
{
    private readonly MainWindow _mainWindow;

    public MeetingDetailView(MainWindow mainWindow)
    {
        _mainWindow = mainWindow;
        InitializeComponent();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        _mainWindow.NavigateTo("meeting");
    }

    private void ActionItem_Toggle(object sender, RoutedEventArgs e)
    {
        if (sender is Border border && border.Tag is V2ActionItem item)
        {
            var meeting = MeetingStore.Instance.SelectedMeeting;
            // Needs a selected meeting; the item's MeetingId, the selected meeting's Id and the
            // inverse of Done are passed.
            if (meeting == null) return;
            MeetingStore.Instance.ToggleActionItemAsync(item.MeetingId, meeting.Id, item.Id, !item.Done);
        }
    }
}
