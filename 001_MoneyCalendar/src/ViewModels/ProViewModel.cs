using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Money_Calendar.Licensing;
using Money_Calendar.Properties;
using Money_Calendar.Services;

namespace Money_Calendar.ViewModels;

/// <summary>
/// The licence window: while this computer has no licence, activation with an e-mail and a key and
/// the reason of a refusal; with one, who it is licensed to, its expiry and deactivation.
/// </summary>
public sealed class ProViewModel : ObservableBase
{
    private string _email = "";
    private string _key = "";
    private bool _isBusy;
    private string _errorTitle = "";
    private string _errorText = "";
    private bool _showRenew;
    private List<DeviceSession> _sessions = [];

    public string Email
    {
        get => _email;
        set
        {
            setProperty(ref _email, value);
            onPropertyChnaged(nameof(CanActivate));
        }
    }

    public string Key
    {
        get => _key;
        set
        {
            setProperty(ref _key, value);
            onPropertyChnaged(nameof(CanActivate));
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            setProperty(ref _isBusy, value);
            onPropertyChnaged(nameof(CanActivate));
            onPropertyChnaged(nameof(CanDeactivate));
        }
    }

    public bool CanActivate => !IsBusy
        && Regex.IsMatch(Email.Trim(), Resources.Regex_Email)
        && Regex.IsMatch(Key, Resources.Regex_Key);

    public bool CanDeactivate => !IsBusy && IsLicensed;

    private static ActivationResponse? License => LicenseManager.Instance().License;

    public bool IsLicensed => License != null;
    public bool IsNotLicensed => !IsLicensed;

    public string LicensedTo
    {
        get
        {
            var user = License?.Activation.User;
            if (user == null) return "";
            return string.IsNullOrWhiteSpace(user.Name) ? user.Email : $"{user.Name} ({user.Email})";
        }
    }

    /// <summary>
    /// A lifetime licence, or one without an end, has no expiry date.
    /// </summary>
    public string ExpirationText =>
        LicenseStateService.Shared.Current.ExpiresAt is { } expiresAt
            ? expiresAt.ToLocalTime().ToString("d")
            : Resources.Text_ExpirationDateLifetime;

    public bool IsExpired => LicenseStateService.Shared.Current.State == LicenseState.Expired;

    public string ErrorTitle
    {
        get => _errorTitle;
        private set
        {
            setProperty(ref _errorTitle, value);
            onPropertyChnaged(nameof(HasError));
        }
    }

    public string ErrorText
    {
        get => _errorText;
        private set => setProperty(ref _errorText, value);
    }

    public bool HasError => ErrorTitle.Length > 0;

    /// <summary>
    /// The renew link, shown when the key was refused as expired.
    /// </summary>
    public bool ShowRenew
    {
        get => _showRenew;
        private set => setProperty(ref _showRenew, value);
    }

    /// <summary>
    /// The computers the licence is activated on, sent with a refusal at the device limit.
    /// </summary>
    public List<DeviceSession> Sessions
    {
        get => _sessions;
        private set
        {
            setProperty(ref _sessions, value);
            onPropertyChnaged(nameof(HasSessions));
        }
    }

    public bool HasSessions => Sessions.Count > 0;

    public async Task ActivateAsync()
    {
        if (!CanActivate) return;
        IsBusy = true;
        ShowError("", "");
        try
        {
            // Activate builds ActivationRequest(app, email, key, version) from its fourth, first,
            // second and third arguments, so this order sends each value under its own name.
            var result = await LicenseManager.Activate(Email, Key, ProductInfo.AppVersion, Resources.AppCodeName);
            switch (result?.Status)
            {
                case SyncResult.SyncStatus.Completed:
                    LicenseStateService.Shared.Refresh();
                    NotifyLicenseChanged();
                    break;
                // Succeeded is the refusal at the device limit, with the activated computers.
                case SyncResult.SyncStatus.Succeeded:
                    ShowError(Resources.Text_ActivationError, Resources.Text_ActivationLimitsMaximum, result.Sessions);
                    break;
                // Running is a key that was not found.
                case SyncResult.SyncStatus.Running:
                    ShowError(Resources.Text_KeyNotFound, Resources.Text_KeyNotFoundText);
                    break;
                // Failed is an expired key, or one that needs an upgrade.
                case SyncResult.SyncStatus.Failed:
                    ShowError(Resources.Text_KeyExpired, Resources.Text_KeyExpiredText);
                    ShowRenew = true;
                    break;
                default:
                    ShowError(Resources.Text_ActivationError, "");
                    break;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Frees this computer's activation on the server, then forgets the local licence. False when
    /// the server did not confirm; the licence then stays.
    /// </summary>
    public async Task<bool> DeactivateAsync()
    {
        var license = License;
        if (license == null || IsBusy) return false;
        IsBusy = true;
        try
        {
            if (await LicenseManager.DeactivateOnServer(license.ActivationId, license.Activation) != true)
                return false;
            LicenseManager.Instance().RemoveLocalLicense();
            LicenseStateService.Shared.Refresh();
            NotifyLicenseChanged();
            return true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ShowError(string title, string text, List<DeviceSession>? sessions = null)
    {
        ErrorTitle = title;
        ErrorText = text;
        ShowRenew = false;
        Sessions = sessions ?? [];
    }

    private void NotifyLicenseChanged()
    {
        onPropertyChnaged(nameof(IsLicensed));
        onPropertyChnaged(nameof(IsNotLicensed));
        onPropertyChnaged(nameof(CanDeactivate));
        onPropertyChnaged(nameof(LicensedTo));
        onPropertyChnaged(nameof(ExpirationText));
        onPropertyChnaged(nameof(IsExpired));
    }
}
