/*
 * The help windows: the expiry help with a way into the mode dialog, the mode and licence dialog
 * that activates a licence id, and the warning help. Built in code, texts through Localizer.
 */
using System.Windows;
using System.Windows.Controls;

namespace App.Icons;

internal static class HelpService
{
    /// <summary>
    /// The help shown when a module's time has expired; its button calls showModeHelp.
    /// </summary>
    internal static Window CreateExpiredHelp(Window? owner, Action showModeHelp)
    {
        Button modeButton = CreateButton("HelpShowMode");
        modeButton.Click += (sender, e) => showModeHelp();
        return CreateWindow(owner, CreateText("HelpExpired"), modeButton);
    }

    /// <summary>
    /// The mode and licence dialog; onCompleted runs only after a successful activation. Returns
    /// when the dialog closes.
    /// </summary>
    internal static void ShowModeDialog(Window owner, DisplayMode mode, Action onCompleted)
    {
        TextBox licenseBox = new() { Margin = new Thickness(0, 4, 0, 8) };
        TextBlock message = CreateText(string.Empty);
        Button activateButton = CreateButton("Activate");
        Window window = CreateWindow(owner, CreateText("Mode" + mode), CreateText("LicenseId"), licenseBox, activateButton, message);
        activateButton.Click += async (sender, e) =>
        {
            activateButton.IsEnabled = false;
            ActivationResult result;
            try
            {
                result = await ActivationService.ActivateAsync(licenseBox.Text.Trim(), false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                message.Text = Localizer.Translate("ActivationFailed");
                activateButton.IsEnabled = true;
                return;
            }

            activateButton.IsEnabled = true;
            if (result == ActivationResult.Success)
            {
                onCompleted();
                window.Close();
                return;
            }
            message.Text = Localizer.Translate(result == ActivationResult.Rejected ? "ActivationRejected" : "ActivationInvalid");
        };
        window.ShowDialog();
    }

    /// <summary>
    /// The help opened from the settings window's warning link.
    /// </summary>
    internal static void ShowHelp()
    {
        CreateWindow(null, CreateText("HelpText")).Show();
    }

    private static Window CreateWindow(Window? owner, params UIElement[] content)
    {
        StackPanel panel = new() { Margin = new Thickness(16) };
        foreach (UIElement element in content) panel.Children.Add(element);
        Button closeButton = CreateButton("Close");
        panel.Children.Add(closeButton);
        Window window = new()
        {
            Title = Localizer.Translate("HelpTitle"),
            Content = panel,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner
        };
        closeButton.Click += (sender, e) => window.Close();
        return window;
    }

    private static TextBlock CreateText(string key)
    {
        return new TextBlock { Text = key.Length == 0 ? key : Localizer.Translate(key), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    }

    private static Button CreateButton(string key)
    {
        return new Button { Content = Localizer.Translate(key), Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
    }
}
