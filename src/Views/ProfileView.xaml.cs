/*
 * Code-behind for a profile panel whose buttons mostly pass a fixed web address to one shared
 * helper, which opens it with the operating system's default handler, so settings, billing, trial
 * and per-section navigation all happen in the browser rather than in-app. The two destructive
 * actions, signing out of all devices and deleting the account, first show an OK/Cancel warning
 * box and open their page only on OK. Plain sign-out stays local and calls the auth store
 * singleton directly.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using SoldeLix.Stores;

namespace SoldeLix.Views;

public partial class ProfileView : UserControl
{
    public ProfileView()
    {
        InitializeComponent();
    }

    private void EditProfile_Click(object sender, RoutedEventArgs e) => OpenUrl("https://app.renbeza.example/settings");
    private void ManageBilling_Click(object sender, RoutedEventArgs e) => OpenUrl("https://app.renbeza.example/settings/billing");
    private void StartFreeTrial_Click(object sender, RoutedEventArgs e) => OpenUrl("https://app.renbeza.example/pricing");

    private void NavPreferences_Click(object sender, RoutedEventArgs e) => OpenUrl("https://app.renbeza.example/settings/preferences");
    private void NavCalendar_Click(object sender, RoutedEventArgs e) => OpenUrl("https://app.renbeza.example/settings/calendar");
    private void NavConnected_Click(object sender, RoutedEventArgs e) => OpenUrl("https://app.renbeza.example/settings/integrations");
    private void NavEmails_Click(object sender, RoutedEventArgs e) => OpenUrl("https://app.renbeza.example/settings/notifications");
    private void NavBilling_Click(object sender, RoutedEventArgs e) => OpenUrl("https://app.renbeza.example/settings/billing");
    private void NavGeneral_Click(object sender, RoutedEventArgs e) => OpenUrl("https://app.renbeza.example/settings/general");
    private void NavMembers_Click(object sender, RoutedEventArgs e) => OpenUrl("https://app.renbeza.example/settings/members");
    private void NavTeams_Click(object sender, RoutedEventArgs e) => OpenUrl("https://app.renbeza.example/settings/tags");

    private void SignOutAll_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Sign out of all devices? This will revoke all active sessions.",
            "Sign out everywhere",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        // Any other result, including closing the dialog, leaves everything unchanged; the session
        // revocation itself is left to the opened page.
        if (result == MessageBoxResult.OK)
            OpenUrl("https://app.renbeza.example/settings/security");
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        AuthStore.Instance.SignOut();
    }

    private void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "This will permanently delete your account and all data. This cannot be undone.\n\nContinue?",
            "Delete account",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (result == MessageBoxResult.OK)
            OpenUrl("https://app.renbeza.example/settings/delete-account");
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute = true is what lets a web address rather than an executable be passed as
        // FileName, so the shell routes it to the default browser; any failure to launch is
        // swallowed and the click has no visible effect.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { }
    }
}
