/*
 * Backs the General settings page with handlers that read and write the monitored application
 * settings and the licence data. On initialization it decrypts the stored credentials into local
 * string fields. It then takes the student management system from the licence, or from the
 * settings when the licence has none, and calls OnSMSChange to choose the visible provider panel.
 * The edit handlers encrypt values back into _settings.CurrentValue, but only UpdateAdUser saves
 * them through the settings service. Other handlers call the e-mail, Active Directory and sync
 * services and report through Radzen notifications, and the licence dialog handler refreshes the
 * page state after the dialog closes.
 */
using MailKit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Options;
using Radzen;
using System.Data;
using System.Net.Sockets;
using torveDex.Components.Dialog;
using torveDex.Data;
using static torveDex.Data.Settings;
using torveDex.Services;

namespace torveDex.Components.Pages;

public partial class General
{
    [Inject]
    private DialogService DialogService { get; set; }

    [Inject]
    private Radzen.NotificationService NotificationService { get; set; }

    [Inject]
    private EmailService _emailservice { get; set; }

    [Inject]
    private AppLicence _licence { get; set; }

    [Inject]
    private Utilities _Utilities { get; set; }

    [Inject]
    private ADUtilities _adUtilities { get; set; }

    [Inject]
    private ISyncJobMonitor _syncjobmonitor { get; set; }

    [Inject]
    private IWondeApiService _wondeapiservice { get; set; }

    [Inject]
    private IHelixApiService _edgeapiservice { get; set; }

    [Inject]
    private ISettingsService _settingsservice { get; set; }

    [Inject]
    private IOptionsMonitor<torveDex.Data.Settings> _settings { get; set; }
    DateTime? testValue = DateTime.Now;
    DateTime? syncTime = DateTime.Now;

    private bool hideHelix = true;
    private bool hideWonde = true;

    /// <summary>
    /// These flags start true; EditAdUser clears adpassword, adUserDisabled and hideUpdateAdUser,
    /// and UpdateAdUser or CancelUpdateAdUser set all three back to true.
    /// </summary>
    bool adpassword = true;
    bool webpassword = true;
    bool adUserDisabled = true;
    bool hideUpdateAdUser = true;

    string SchoolName = string.Empty;
    string SchoolCode = string.Empty;

    string adUser = string.Empty;
    string adPass = string.Empty;
    string webUser = string.Empty;
    string webPass = string.Empty;
    string smtpPass = string.Empty;

    /// <summary>
    /// Every SMS enum value, in declaration order, for the selector.
    /// </summary>
    IEnumerable<SMS> studentmgtsys = Enum.GetValues(typeof(SMS)).Cast<SMS>();

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        // Called before SchoolName, SchoolNumber and SMS are read from the licence below.
        _licence.LicenceCheck();

        // The settings hold these credentials encrypted; the page edits plain-text copies, which
        // the Change and Update handlers encrypt again before storing.
        smtpPass = _Utilities.DecryptString(_settings.CurrentValue.Email.SMTPPass);
        adUser = _Utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Username);
        adPass = _Utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Password);
        webUser = _Utilities.DecryptString(_settings.CurrentValue.Service.WebUser);
        webPass = _Utilities.DecryptString(_settings.CurrentValue.Service.WebPass);

        SchoolName = _licence.SchoolName;
        SchoolCode = _licence.SchoolNumber;

        // A licence that names an SMS takes precedence over the stored setting.
        if (_licence.SMS.HasValue)
        {
            selectedSMS = _licence.SMS;
        }
        else
        {
            selectedSMS = _settings.CurrentValue.Service.SMS;
        }

        // Only the presence of google.json in the application base directory is checked, not its
        // contents.
        string googleFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "google.json");

        if (File.Exists(googleFile))
        {
            googleAuthFileExists = true;
        }

        // Applies the chosen SMS so that panel visibility and the stored setting match it from the
        // first render.
        OnSMSChange(selectedSMS);
    }

    async Task SendTestEmail()
    {
        showEmailSpinner = true;
        // Yielding once lets the spinner render before the synchronous SendEmail call below runs.
        await Task.Delay(1);
        StateHasChanged();

        // When either the sender address or the SMTP server is empty, nothing is sent and no
        // notification appears; the spinner is just cleared.
        if (!string.IsNullOrEmpty(_settings.CurrentValue.Email.FromEmail) && !string.IsNullOrEmpty(_settings.CurrentValue.Email.SMTPServer))
        {
            string response = _emailservice.SendEmail(_settings.CurrentValue.Email.FromEmail!, "Test Email from solvoRia", "This is a simple test message.", null);
            // Success is recognised only by the exact string "Email Sent"; any other text is shown
            // as the error detail for ten seconds.
            if (response == "Email Sent")
            {
                ShowNotification(new NotificationMessage { Severity = NotificationSeverity.Success, Summary = "Test Email", Detail = "Email Sent Successfully", Duration = 4000 });
            }
            else
            {
                ShowNotification(new NotificationMessage { Severity = NotificationSeverity.Error, Summary = "Test Email Error", Detail = response, Duration = 10000 });

            }
        }

        showEmailSpinner = false;
    }

    /// <summary>
    /// Like ChangeWebUser and ChangeWebPassword, this only stores the encrypted value on the
    /// in-memory settings object; nothing in this handler saves it.
    /// </summary>
    void ChangeEmailPassword(string newPassword)
    {
        _settings.CurrentValue.Email.SMTPPass = _Utilities.EncryptString(newPassword);
    }

    void ChangeWebUser(string newPassword)
    {
        _settings.CurrentValue.Service.WebUser = _Utilities.EncryptString(newPassword);
    }

    void ChangeWebPassword(string newPassword)
    {
        _settings.CurrentValue.Service.WebPass = _Utilities.EncryptString(newPassword);
    }

    void ToggleAdPassword()
    {
        adpassword = !adpassword;
    }

    void EditAdUser()
    {
        hideUpdateAdUser = false;
        adUserDisabled = false;
        adpassword = false;
    }

    /// <summary>
    /// Locks the fields again, encrypts both AD values into the settings, then saves them with
    /// UpdateSettingsAsync.
    /// </summary>
    async Task UpdateAdUser()
    {

        hideUpdateAdUser = true;
        adUserDisabled = true;
        adpassword = true;
        _settings.CurrentValue.ActiveDirectory.Username = _Utilities.EncryptString(adUser);
        _settings.CurrentValue.ActiveDirectory.Password = _Utilities.EncryptString(adPass);
        await _settingsservice.UpdateSettingsAsync(false);
    }

    /// <summary>
    /// Discards edits by decrypting the values held in the settings again, so adUser and adPass
    /// revert to them.
    /// </summary>
    void CancelUpdateAdUser()
    {
        hideUpdateAdUser = true;
        adUserDisabled = true;
        adpassword = true;
        adUser = _Utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Username);
        adPass = _Utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Password);
    }

    void ToggleWebPassword()
    {
        webpassword = !webpassword;
    }

    /// <summary>
    /// Branches on the selectedSMS field, not on the value argument, so callers set selectedSMS
    /// first. It shows exactly one provider panel and writes the choice into the settings; a value
    /// outside the three cases changes nothing.
    /// </summary>
    void OnSMSChange(object value)
    {
        if(selectedSMS == SMS.KAMAR)
        {
            hideKamar = false;
            hideHelix = true;
            hideWonde = true;
            _settings.CurrentValue.Service.SMS = SMS.KAMAR;
        }
        else if(selectedSMS == SMS.HELIX)
        {
            hideKamar = true;
            hideHelix = false;
            hideWonde = true;
            _settings.CurrentValue.Service.SMS = SMS.HELIX;
        }
        else if(selectedSMS == SMS.WONDE)
        {
            hideKamar = true;
            hideHelix = true;
            hideWonde = false;
            _settings.CurrentValue.Service.SMS = SMS.WONDE;
        }
    }

    /// <summary>
    /// Starts a background sync only when no job is active, using the Helix service for HELIX and
    /// the Wonde service for WONDE; for KAMAR nothing starts. The task is discarded, so the click
    /// returns at once and outcomes are not reported here.
    /// </summary>
    void SyncNow()
    {
        if (!_syncjobmonitor.ActiveJobs())
        {
            if (_settings.CurrentValue.Service.SMS == SMS.HELIX)
            {
                _ = Task.Factory.StartNew(_edgeapiservice.RunSyncAsync).ConfigureAwait(false);
            }
            else if (_settings.CurrentValue.Service.SMS == SMS.WONDE)
            {
                _ = Task.Factory.StartNew(_wondeapiservice.RunSyncAsync).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A null or empty result from CheckADConnection means success; any other text is the failure
    /// message, shown as a warning.
    /// </summary>
    async Task CheckAD()
    {
        showADCheckSpinner = true;
        await Task.Delay(1);
        StateHasChanged();
        string result = await _adUtilities.CheckADConnection();
        if (String.IsNullOrEmpty(result))
        {
            ShowNotification(new NotificationMessage { Severity = NotificationSeverity.Success, Summary = "Success", Detail = "Connection to AD successful", Duration = 6000 });
        }
        else
        {
            ShowNotification(new NotificationMessage { Severity = NotificationSeverity.Warning, Summary = "Failed", Detail = result, Duration = 6000 });
        }
        showADCheckSpinner = false;
    }

    void ShowNotification(NotificationMessage message)
    {
        NotificationService.Notify(message);
    }

    /// <summary>
    /// Removes the time from the additional sync times when it is present; a time that is absent is
    /// ignored.
    /// </summary>
    void RemoveTime(TimeOnly time)
    { 
        if(_settings.CurrentValue.Service.AdditionalSyncTimes.Contains(time) )
        {
            _settings.CurrentValue.Service.AdditionalSyncTimes.Remove(time);
        }
    }

    /// <summary>
    /// OpenAsync completes when the dialog closes; its result is not used.
    /// </summary>
    public async Task UpdateSyncTime()
    {
        await DialogService.OpenAsync<SetSyncTimeDialog>("Change Initial Sync Time", null, new DialogOptions() { Width = "600px", Height = "300px", Resizable = false, Draggable = false });

    }

    public async Task AddSyncTime()
    {
        await DialogService.OpenAsync<SyncTimesDialog>("Add Sync Time", null, new DialogOptions() { Width = "600px", Height = "300px", Resizable = false, Draggable = false });

    }

    public async Task ADBrowserDialog()
    {
        await DialogService.OpenAsync<torveDex.Components.Dialog.ADBrowserDialog>("Active Directory Browser", null, new DialogOptions() { Width = "800px", Height = "500px", Resizable = true, Draggable = false });

    }

    /// <summary>
    /// After the licence dialog closes, the SMS is reapplied from the licence, falling back to the
    /// stored setting, so a newly applied key takes effect on the page.
    /// </summary>
    public async Task ApplyLicenceDialog()
    {
        await DialogService.OpenAsync<torveDex.Components.Dialog.ApplyLicenceDialog>("Apply Licence Key", null, new DialogOptions() { Width = "700px", Height = "230px", Resizable = false, Draggable = false });
        if(_licence.SMS.HasValue) {
            selectedSMS = _licence.SMS;
        } else {
            selectedSMS = _settings.CurrentValue.Service.SMS;
        }
        // The Wonde locale is overwritten only when the licence carries one.
        if(_licence.Locale.HasValue) {
            _settings.CurrentValue.Service.Wonde.Locale = _licence.Locale.Value;
        }
        // Recomputes panel visibility for the reapplied SMS before the explicit re-render.
        OnSMSChange(selectedSMS);
        StateHasChanged();


    }
}
