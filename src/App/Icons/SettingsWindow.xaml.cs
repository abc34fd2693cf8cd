/*
 * Settings window that shows the action checkboxes, the interval and the startup choice, and hands
 * every change to delegates supplied by its creator. Each delegate returns null on success or a
 * MessageKey shown in the error line, and a rejected checkbox is flipped back. The settings field
 * changes only after a delegate accepts the new values. Status, mode, notice and error are kept in
 * fields so RefreshTexts can redraw them after a language switch. Closing, the message hook and
 * both header buttons only hide the window, committing the interval text first, so ShowWindow can
 * show the same instance again.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;

namespace App.Icons;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Last report passed to ShowStatus, redrawn by RefreshTexts after a language change; null
    /// until ShowStatus is first called.
    /// </summary>
    private StatusReport? status;

    /// <summary>
    /// Key currently in the error line; the language handler checks it so that it clears only its
    /// own fallback message.
    /// </summary>
    private MessageKey? error;

    private MessageKey? notice;

    /// <summary>
    /// Redrawn by RefreshTexts; until ShowMode is called it holds the enum's default value.
    /// </summary>
    private DisplayMode mode;

    /// <summary>
    /// Settings last accepted by applySettings; a new Settings is built from this plus the changed
    /// value, and the interval box is reset to it.
    /// </summary>
    private FMEasyMode.Settings settings;

    /// <summary>
    /// Returns null when the settings are accepted, otherwise the message to show;
    /// applyRunAtStartup follows the same contract.
    /// </summary>
    private readonly Func<FMEasyMode.Settings, MessageKey?> applySettings;

    private readonly Func<bool, MessageKey?> applyRunAtStartup;

    private readonly Action languageChanged;

    private readonly Action showLicense;

    private readonly Func<Task> checkForUpdate;

    /// <summary>
    /// Starts true so the IsChecked assignments in the constructor raise no Checked or Unchecked
    /// handling that would call the apply delegates.
    /// </summary>
    private bool suppressEvents = true;

    internal SettingsWindow(FMEasyMode.Settings settings, bool runAtStartup, Func<FMEasyMode.Settings, MessageKey?> applySettings, Func<bool, MessageKey?> applyRunAtStartup, Action languageChanged, Action showLicense, Func<Task> checkForUpdate, string? initialError)
    {
        this.applySettings = applySettings;
        this.applyRunAtStartup = applyRunAtStartup;
        this.settings = settings;
        this.languageChanged = languageChanged;
        this.showLicense = showLicense;
        this.checkForUpdate = checkForUpdate;
        this.InitializeComponent();
        this.FitnessCheckBox.IsChecked = settings.Fitness;
        this.HealCheckBox.IsChecked = settings.Heal;
        this.MoraleCheckBox.IsChecked = settings.Morale;
        this.TacticalCheckBox.IsChecked = settings.Tactical;
        this.IntervalTextBox.Text = settings.IntervalSeconds.ToString(CultureInfo.InvariantCulture);
        this.RunAtStartupCheckBox.IsChecked = runAtStartup;
        this.suppressEvents = false;
        this.RefreshTexts();
        // The SelectionChanged raised here returns early because the selected item equals
        // Localizer.CurrentLanguage().
        this.LanguageSelector.ItemsSource = Localizer.Languages;
        this.LanguageSelector.SelectedItem = Localizer.CurrentLanguage();
        if (initialError != null)
        {
            // A pending update value is converted to a MessageKey and shown in the error line.
            this.ShowError((MessageKey)initialError);
        }
    }

    internal void ShowWindow()
    {
        this.Show();
        // Show leaves WindowState unchanged, so a minimised window is set back to Normal before
        // Activate.
        if (this.WindowState != WindowState.Normal)
        {
            this.WindowState = WindowState.Normal;
        }
        this.Activate();
    }

    internal void ShowStatus(StatusReport status)
    {
        this.status = status;
        string text = status.Status.Text();
        // Announces only when the text actually changes, so an identical repeated report is not
        // read out again.
        if (this.StatusText.Text != text)
        {
            this.StatusText.Text = text;
            UIElementAutomationPeer.CreatePeerForElement(this.StatusText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        this.StatusDetailText.Text = status.Detail()?.Text() ?? string.Empty;
        this.StatusDetailText.Visibility = ((this.StatusDetailText.Text.Length == 0) ? Visibility.Collapsed : Visibility.Visible);
        this.WarningText.Visibility = (status.IsExpired() ? Visibility.Visible : Visibility.Collapsed);
    }

    internal void ShowMode(DisplayMode mode)
    {
        this.mode = mode;
        // Any mode other than Unsupported or Estimated falls through to the ModeMemory key.
        this.ModeText.Text = Localizer.Translate(mode == DisplayMode.Unsupported ? "ModeUnsupported" : (mode == DisplayMode.Estimated ? "ModeEstimated" : "ModeMemory"));
    }

    private void OnLicenseClick(object sender, RoutedEventArgs e)
    {
        this.showLicense();
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        HelpService.ShowHelp();
    }

    private async void OnCheckForUpdateClick(object sender, RoutedEventArgs e)
    {
        await this.checkForUpdate();
    }

    internal void ShowNotice(MessageKey? notice)
    {
        this.notice = notice;
        this.NoticeText.Text = notice?.Text() ?? string.Empty;
        this.NoticeText.Visibility = ((notice == null) ? Visibility.Collapsed : Visibility.Visible);
        // Unlike ShowStatus, this announces on every call, including a cleared notice and the
        // redraw from RefreshTexts.
        UIElementAutomationPeer.CreatePeerForElement(this.NoticeText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing is always cancelled and the window only hides, so ShowWindow can show the same
        // instance again.
        e.Cancel = true;
        this.HideWindow();
        base.OnClosing(e);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ((HwndSource)PresentationSource.FromVisual(this)!).AddHook(this.WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // A message matching these values, with the low four bits of wParam masked off, is marked
        // handled and hides the window. Every other message passes through with handled left
        // false.
        if (msg == 274 && (wParam.ToInt64() & 65520) == 61472)
        {
            handled = true;
            this.HideWindow();
        }
        return (IntPtr)0;
    }

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        this.HideWindow();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Close goes through OnClosing, which cancels and hides, so both header buttons end in
        // HideWindow.
        this.Close();
    }

    private void HideWindow()
    {
        // Commits any typed interval before hiding, since the text box may still hold text that
        // was never applied.
        this.ApplyInterval();
        this.Hide();
    }

    private void OnLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!(this.LanguageSelector.SelectedItem is LanguageOption language) || language == Localizer.CurrentLanguage())
        {
            return;
        }
        // A false result means loading failed; texts are refreshed and languageChanged is called
        // either way.
        bool loaded = Localizer.SelectLanguage(language);
        this.RefreshTexts();
        this.languageChanged();
        if (!loaded)
        {
            this.ShowError((MessageKey)"LanguageFellBackToEnglish");
        }
        else if (this.error?.Key() == "LanguageFellBackToEnglish")
        {
            this.ShowError(null);
        }
    }

    private void RefreshTexts()
    {
        // The window language follows the current option's Code, so WPF's culture-dependent
        // formatting matches it.
        this.Language = XmlLanguage.GetLanguage(Localizer.CurrentLanguage().Code);
        this.FitnessCheckBox.Content = Localizer.Translate("Fitness");
        this.HealCheckBox.Content = Localizer.Translate("Heal");
        this.TacticalCheckBox.Content = Localizer.Translate("Tactical");
        this.MoraleCheckBox.Content = Localizer.Translate("Morale");
        this.IntervalHelpText.Text = Localizer.Translate("IntervalHelp");
        this.IntervalLabel.Text = Localizer.Translate("IntervalSeconds");
        this.RunAtStartupCheckBox.Content = Localizer.Translate("RunAtStartup");
        this.FooterText.Text = UpdateChecker.VersionText();
        this.CheckForUpdateButton.Content = Localizer.Translate("CheckForUpdates");
        // The stored notice, mode, status and error go through their Show methods again so they
        // render in the new language.
        this.ShowNotice(this.notice);
        this.LicenseLink.Inlines.Clear();
        this.LicenseLink.Inlines.Add(Localizer.Translate("License"));
        this.WarningHelpLink.Inlines.Clear();
        this.WarningHelpLink.Inlines.Add(Localizer.Translate("MoraleWarning"));
        this.ShowMode(this.mode);
        SettingsWindow.SetAccessibleName(this.LanguageSelector, "Language");
        SettingsWindow.SetAccessibleName(this.IntervalTextBox, "IntervalSeconds");
        SettingsWindow.SetAccessibleName(this.ApplyButton, "SettingsLicense");
        SettingsWindow.SetAccessibleName(this.CloseButton, "SettingsExit");
        if (this.status != null)
        {
            this.ShowStatus(this.status);
        }
        this.ShowError(this.error);
    }

    private static void SetAccessibleName(FrameworkElement element, string nameKey)
    {
        string name = Localizer.Translate(nameKey);
        AutomationProperties.SetName(element, name);
        // Text boxes get only the automation name, no tooltip.
        if (!(element is TextBox))
        {
            element.ToolTip = name;
        }
    }

    private void OnActionToggled(object sender, RoutedEventArgs e)
    {
        // One handler on the panel serves all four boxes; OriginalSource identifies the box that
        // changed.
        if (this.suppressEvents || e.OriginalSource is not CheckBox checkBox)
        {
            return;
        }
        // Takes all four boxes and keeps the stored interval. Example: unticking Heal when
        // applySettings returns a message ticks Heal again and shows that message.
        FMEasyMode.Settings newSettings = new FMEasyMode.Settings(this.settings.IntervalSeconds, this.FitnessCheckBox.IsChecked ?? false, this.HealCheckBox.IsChecked ?? false, this.MoraleCheckBox.IsChecked ?? false, this.TacticalCheckBox.IsChecked ?? false);
        if (!this.TryApplySettings(newSettings))
        {
            this.RevertCheckBox(checkBox);
        }
    }

    private void OnRunAtStartupToggled(object sender, RoutedEventArgs e)
    {
        if (this.suppressEvents)
        {
            return;
        }
        MessageKey? error = this.applyRunAtStartup(this.RunAtStartupCheckBox.IsChecked ?? false);
        if (error != null)
        {
            this.RevertCheckBox(this.RunAtStartupCheckBox);
        }
        // A null result clears the error line, even an error that came from another control.
        this.ShowError(error);
    }

    private void RevertCheckBox(CheckBox checkBox)
    {
        // The flag stops the reverting change from re-entering the toggle handlers and applying
        // again; a null IsChecked counts as false and becomes true.
        this.suppressEvents = true;
        checkBox.IsChecked = !(checkBox.IsChecked ?? false);
        this.suppressEvents = false;
    }

    private void OnIntervalLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        this.ApplyInterval();
    }

    private void OnIntervalKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            this.ApplyInterval();
            e.Handled = true;
        }
    }

    private void ApplyInterval()
    {
        // Accepts Settings.MinInterval to MaxInterval inclusive.
        bool invalid = !int.TryParse(this.IntervalTextBox.Text, out var result) || result < FMEasyMode.Settings.MinInterval || result > FMEasyMode.Settings.MaxInterval;
        if (invalid)
        {
            this.ShowError(new MessageKey("IntervalInvalid", new object[] { FMEasyMode.Settings.MinInterval, FMEasyMode.Settings.MaxInterval }));
        }
        else if (result != this.settings.IntervalSeconds)
        {
            this.TryApplySettings(new FMEasyMode.Settings(result, this.settings.Fitness, this.settings.Heal, this.settings.Morale, this.settings.Tactical));
        }
        // The box is always reset to the stored value: with 30 stored, "4" or "abc" shows 30
        // again, and an accepted " 060" shows "60".
        this.IntervalTextBox.Text = this.settings.IntervalSeconds.ToString(CultureInfo.InvariantCulture);
    }

    private bool TryApplySettings(FMEasyMode.Settings newSettings)
    {
        MessageKey? error = this.applySettings(newSettings);
        if (error == null)
        {
            this.settings = newSettings;
        }
        // The error line is always updated, so a success clears an earlier message.
        this.ShowError(error);
        return error == null;
    }

    private void ShowError(MessageKey? error)
    {
        this.error = error;
        this.ErrorText.Text = error?.Text() ?? string.Empty;
        this.ErrorText.Visibility = ((error == null) ? Visibility.Collapsed : Visibility.Visible);
        // Only a shown message is announced; clearing is silent.
        if (error != null)
        {
            UIElementAutomationPeer.CreatePeerForElement(this.ErrorText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }
}
