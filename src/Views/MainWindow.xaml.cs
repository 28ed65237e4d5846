/*
 * Hosts one page view at a time, building a fresh view on each navigation; an unknown page name
 * throws. Moving to "meeting" also reloads the note list in the background; that load swallows its
 * own failures, so the discarded task cannot fault. The detail view gets this window so it can
 * navigate on its own.
 */
using System.Windows;
using SoldeLix.Stores;

namespace SoldeLix.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        NavigateTo("home");
    }

    public void NavigateTo(string page)
    {
        PageHost.Content = page switch
        {
            "home" => new HomeView(),
            "meeting" => new MeetingListView(),
            "meeting-detail" => new MeetingDetailView(this),
            "profile" => new ProfileView(),
            _ => throw new ArgumentOutOfRangeException(nameof(page), page, "Unknown page")
        };

        if (page == "meeting")
        {
            _ = MeetingStore.Instance.LoadMeetingsAsync();
        }
    }

    private void Home_Click(object sender, RoutedEventArgs e) => NavigateTo("home");
    private void Meetings_Click(object sender, RoutedEventArgs e) => NavigateTo("meeting");
    private void Profile_Click(object sender, RoutedEventArgs e) => NavigateTo("profile");
}
