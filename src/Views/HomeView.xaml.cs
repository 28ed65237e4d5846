/*
 * Handles the home screen by reading and updating the shared MeetingStore and AuthStore
 * singletons. On load it refreshes calendar status, recall settings and upcoming meetings. Its
 * handlers toggle the per-meeting bot and auto-join, open meeting links and handle pending-upload
 * cards, finding each item in the sender's DataContext or Tag. Viewing a pending upload's
 * transcript loads that note, switches MainWindow to the detail page and then removes the card.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using SoldeLix.Helpers;
using SoldeLix.Models;
using SoldeLix.Stores;

namespace SoldeLix.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
        Loaded += HomeView_Loaded;
    }

    private async void HomeView_Loaded(object sender, RoutedEventArgs e)
    {
        var user = AuthStore.Instance.CurrentUser;
        // Loaded can fire each time the view re-enters the visual tree, so these loads repeat.
        // Nothing loads without a signed-in user, and the three calls run one after another.
        if (user != null)
        {
            await MeetingStore.Instance.CheckCalendarStatusAsync();
            await MeetingStore.Instance.LoadRecallSettingsAsync();
            await MeetingStore.Instance.LoadUpcomingMeetingsAsync(user.Id);
        }
    }

    private async void MeetingBotToggle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is UpcomingMeeting meeting)
            await MeetingStore.Instance.SetMeetingBotPreferenceAsync(meeting, !meeting.BotOn);
    }

    private async void AutoJoinToggle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks are ignored while the store reports that auto-join is unavailable.
        if (!MeetingStore.Instance.CanAutoJoin) return;
        await MeetingStore.Instance.SetAutoJoinAsync(!MeetingStore.Instance.AutoJoinEnabled);
    }

    public void OpenMeeting_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is UpcomingMeeting meeting && !string.IsNullOrEmpty(meeting.MeetingUrl))
            OpenUrl(meeting.MeetingUrl);
    }

    public void Record_Click(object sender, RoutedEventArgs e) => RecordingHelper.EnsureWidgetVisible();

    private async void ViewTranscript_Click(object sender, RoutedEventArgs e)
    {
        // Matches only buttons tagged with a PendingUpload whose NoteId is an int. The note is
        // loaded with source "desktop" before navigating, and the upload is dismissed last.
        if (sender is Button { Tag: PendingUpload { NoteId: int noteId } upload })
        {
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

    public void ReconnectCalendar_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://app.renbeza.example/api/recall/calendar/connect");
    }

    public void StartFreeTrial_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = "https://app.renbeza.example/pricing", UseShellExecute = true });
        }
        catch { /* non-critical */ }
    }

    private static void OpenUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return;
        // Only absolute http or https URLs reach the shell; anything else is dropped without a
        // message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to open meeting: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
