/*
 * Routes menu and web-page actions into the form's async operations, using async void wrappers so
 * they can run from handlers without being awaited. Closing the window exits only when the tunnel
 * is inactive; otherwise the form hides to the tray. Flags stop the error-report question from
 * repeating and keep the settings page disabled during a save.
 */
using System;
using System.Windows.Forms;

namespace VelsaFen
{
    public sealed partial class MainForm : Form
    {
        async void ToggleFromMenu()
        {
            await Toggle();
        }

        async void ExitFromMenu()
        {
            await Shutdown(false);
        }

        async void ExitFromMenuForced()
        {
            await Shutdown(true);
        }

        async void RunDeferredExitCheck()
        {
            await CheckDeferredExit();
        }

        protected override async void OnFormClosing(FormClosingEventArgs e)
        {
            // When exiting is set, the close is not cancelled, so Shutdown can close the form
            // without running this logic again.
            if (exiting) return;
            // The close is left uncancelled on system shutdown or a Task Manager kill; only the
            // tunnel is disposed first.
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing)
            {
                vpn.Dispose();
                return;
            }
            e.Cancel = true;
            if (vpn.Active)
            {
                Hide();
                // The tray hint is shown at most once; while QuietNow holds it is only recorded in
                // deferredTrayHint.
                if (warnedTray) return;
                warnedTray = true;
                if (QuietNow)
                {
                    deferredTrayHint = true;
                    return;
                }
                ShowTrayHint();
                return;
            }
            await Shutdown(false);
        }

        async void AskErrorReports()
        {
            if (previewMode || preferences.ErrorReportsAsked || askingReports) return;
            askingReports = true;
            // Until the native side is ready, the question goes to the web page as an onboarding
            // message instead of a dialog.
            if (!nativeReady)
            {
                WebSend("onboarding", new OnboardingMessage());
                return;
            }
            try
            {
                using (ReportSettingsForm reportSettings = new ReportSettingsForm(preferences, true))
                {
                    if (reportSettings.ShowDialog(this) == DialogResult.OK)
                        await SavePreferencesAsync(reportSettings.Result, true, false);
                }
            }
            finally
            {
                askingReports = false;
            }
        }

        async void RefreshSubscriptionFromWeb()
        {
            try { await RefreshSubscription(true); WebNotice(subscriptionResult); }
            catch (Exception exception) { WebNotice(exception is InvalidOperationException ? exception.Message : "Не удалось обновить подписку."); }
        }

        async void SaveSettings()
        {
            if (previewMode) return;
            settingsPage.Enabled = false;
            // ShowSaved gets true only when the stored preferences serialize the same as the
            // page's submitted result.
            try { await SavePreferencesAsync(settingsPage.Result, true, false); settingsPage.ShowSaved(preferences.Serialize() == settingsPage.Result.Serialize()); }
            finally { if (settingsPage != null && !settingsPage.IsDisposed) settingsPage.Enabled = true; }
        }
    }
}
