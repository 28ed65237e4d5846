/*
 * Runs a sign-in window that offers Google sign-in or a six-digit code sent by email. Handlers
 * call the shared AuthStore, and the window reacts to its PropertyChanged notifications rather
 * than to return values. When IsAuthenticated turns true, the main app opens and this window
 * closes; a non-empty Error is shown; and IsLoading enables or disables the send and verify
 * buttons. _isRegistration travels with both the code request and its verification.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SoldeLix.Models;
using SoldeLix.Stores;

namespace SoldeLix.Views;

public partial class AuthWindow : Window
{
    /// <summary>
    /// False signs in and true creates an account; only ToggleMode_Click flips it.
    /// </summary>
    private bool _isRegistration;
    private readonly AuthStore _auth = AuthStore.Instance;

    public AuthWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => ClampToScreen();
        _auth.PropertyChanged += (_, e) =>
        {
            // Invoke moves the handling onto this window's UI thread, whatever thread raised the
            // event.
            Dispatcher.Invoke(() =>
            {
                if (e.PropertyName == nameof(AuthStore.IsAuthenticated) && _auth.IsAuthenticated)
                    OnAuthSuccess();
                if (e.PropertyName == nameof(AuthStore.Error) && !string.IsNullOrEmpty(_auth.Error))
                    ShowError(_auth.Error);
                if (e.PropertyName == nameof(AuthStore.IsLoading))
                    SetBusy(_auth.IsLoading);
            });
        };
    }

    private void OnAuthSuccess()
    {
        App.ShowMainApp();
        Close();
    }

    private async void Google_Click(object sender, RoutedEventArgs e)
    {
        ClearError();
        GoogleBtnText.Text = "Opening browser…";
        // The button stays disabled on success, because the IsAuthenticated notification closes
        // the window; a thrown exception or BackToEmail_Click re-enables it.
        GoogleBtn.IsEnabled = false;
        try
        {
            await _auth.SignInWithGoogleAsync();
        }
        catch (Exception ex)
        {
            ShowError("Authentication failed: " + ex.Message);
            GoogleBtnText.Text = "Sign in with Google";
            GoogleBtn.IsEnabled = true;
        }
    }

    private void EmailInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return) SendCode_Click(sender, e);
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailInput.Text.Trim();
        if (string.IsNullOrEmpty(email)) { ShowError("Please enter your email."); return; }
        SetBusy(true);
        ClearError();
        try
        {
            // The code step appears only if the request returns without throwing.
            await _auth.RequestOtpAsync(email, _isRegistration);
            CodeHint.Text = "Enter the 6-digit code sent to " + email;
            EmailStep.Visibility = Visibility.Collapsed;
            CodeStep.Visibility = Visibility.Visible;
            CodeInput.Focus();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ToggleMode_Click(object sender, RoutedEventArgs e)
    {
        _isRegistration = !_isRegistration;
        ToggleModeText.Text = _isRegistration ? "Already have an account? Sign in" : "New here? Create account";
        ClearError();
    }

    private void CodeInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Keeps at most six digits: pasting 'a1b2c3d4e5f6g7' yields '123456'.
        var digits = new string(CodeInput.Text.Where(char.IsDigit).Take(6).ToArray());
        if (digits != CodeInput.Text)
        {
            // Setting Text raises TextChanged again; that second pass sees clean text and runs the
            // six-digit check.
            CodeInput.Text = digits;
            CodeInput.CaretIndex = digits.Length;
            return;
        }
        if (digits.Length == 6)
            Verify_Click(sender, new RoutedEventArgs());
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        var code = CodeInput.Text.Trim();
        if (code.Length != 6) { ShowError("Please enter the full 6-digit code."); return; }
        SetBusy(true);
        ClearError();
        await _auth.VerifyOtpAsync(EmailInput.Text.Trim(), code, _isRegistration);
        // On success the buttons stay disabled, because the window is about to close.
        if (!_auth.IsAuthenticated)
            SetBusy(false);
    }

    private void BackToEmail_Click(object sender, RoutedEventArgs e)
    {
        CodeStep.Visibility = Visibility.Collapsed;
        EmailStep.Visibility = Visibility.Visible;
        CodeInput.Text = "";
        ClearError();
        // Also re-enables Google sign-in, which an earlier attempt may have left disabled.
        GoogleBtn.IsEnabled = true;
        GoogleBtnText.Text = "Sign in with Google";
    }

    private void SetBusy(bool busy)
    {
        SendCodeBtn.IsEnabled = !busy;
        VerifyBtn.IsEnabled = !busy;
    }

    private void ShowError(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            ClearError();
            return;
        }
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void ClearError()
    {
        ErrorText.Text = "";
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void ClampToScreen()
    {
        var wa = SystemParameters.WorkArea;
        Width = Math.Min(Width, wa.Width * 0.92);
        Height = Math.Min(Height, wa.Height * 0.92);
        // Caps each side at 92% of the work area, then centres the window. For a 1920×1040 work
        // area at the origin and a 480×600 window, the size is kept, Left = floor(1440/2) = 720
        // and Top = floor(440/2) = 220.
        Left = wa.Left + Math.Floor((wa.Width - Width) / 2);
        Top = wa.Top + Math.Floor((wa.Height - Height) / 2);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging the custom title bar with the left button moves the window.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }
}
