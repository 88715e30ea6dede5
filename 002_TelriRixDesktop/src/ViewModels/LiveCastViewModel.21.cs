/*
 * Holds observable UI state for the live-cast screen: the delete-session confirmation, the sign-in
 * and account form, status messages, banners, app updates and cloud availability. The toolkit
 * turns each annotated field into a public property. Its partial hook runs only when a new value
 * differs from the old one. The hooks chain state: showing the auth gate forces the shop area on,
 * any update field refreshes the update status display, and enabling cloud actions or requiring
 * resource consent hides the cloud-disabled banner.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelriRix.Application.Abstractions;
using TelriRix.Application.Contracts;
using TelriRix.Application.Services;
using TelriRix.Desktop.Assets.Resources.Strings;
using TelriRix.Desktop.Constants;
using TelriRix.Desktop.Helpers;
using TelriRix.Desktop.Models;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel
{
    [ObservableProperty] private bool showDeleteSessionConfirm;

    [ObservableProperty] private SessionHistoryItemViewModel? sessionPendingDelete;

    /// <summary>
    /// The initializer sets the field directly and skips the generated setter, so
    /// OnIsAuthGateVisibleChanged does not run at construction and IsShopArea is not forced by this
    /// default.
    /// </summary>
    [ObservableProperty] private bool isAuthGateVisible = true;

    partial void OnIsAuthGateVisibleChanged(bool value)
    {
        // Only showing the gate changes IsShopArea; hiding it leaves the shop area as it was.
        if (value)
        {
            IsShopArea = true;
        }
    }

    [ObservableProperty] private bool isAuthBusy;

    [ObservableProperty] private string authMode = AuthModes.Login;

    /// <summary>
    /// Raises a change for IsLoginMode whenever AuthMode changes, so bindings to IsLoginMode read
    /// it again.
    /// </summary>
    partial void OnAuthModeChanged(string value) => OnPropertyChanged(nameof(IsLoginMode));

    [ObservableProperty] private string authEmail = string.Empty;

    [ObservableProperty] private string authPassword = string.Empty;

    [ObservableProperty] private string authFirstName = string.Empty;

    [ObservableProperty] private string authLastName = string.Empty;

    [ObservableProperty] private string authOrganisation = string.Empty;

    [ObservableProperty] private string authResetToken = string.Empty;

    [ObservableProperty] private string authCurrentPassword = string.Empty;

    [ObservableProperty] private string authNewPassword = string.Empty;

    [ObservableProperty] private bool isAuthDevicesLoading;

    [ObservableProperty] private bool isTrustedRemoteDevicesLoading;

    [ObservableProperty] private string authStatusMessage = string.Empty;

    [ObservableProperty] private string authStatusCode = AuthStatusCodes.Unknown;

    /// <summary>
    /// IsAuthStatusResetRequested is announced again on each status code change so bindings follow
    /// the new code.
    /// </summary>
    partial void OnAuthStatusCodeChanged(string value) =>
        OnPropertyChanged(nameof(IsAuthStatusResetRequested));

    [ObservableProperty] private bool isAuthStatusError;

    partial void OnIsAuthStatusErrorChanged(bool value)
    {
        // Both pill brushes are raised together so the badge background and border switch in step
        // with the error flag.
        OnPropertyChanged(nameof(AuthStatusBadgePillBackground));
        OnPropertyChanged(nameof(AuthStatusBadgePillBorder));
    }

    /// <summary>True when the logged-in user has the ADMIN role.</summary>
    [ObservableProperty] private bool isCurrentUserAdmin;

    [ObservableProperty] private bool isAuthStatusBannerVisible;

    [ObservableProperty] private string authStatusBannerText = string.Empty;

    [ObservableProperty] private string authStatusBadgeText = string.Empty;

    [ObservableProperty] private bool isAnnouncementBannerVisible;

    [ObservableProperty] private string announcementTitle = string.Empty;

    [ObservableProperty] private string announcementMessage = string.Empty;

    [ObservableProperty] private bool isUpdateReadyBannerVisible;

    /// <summary>
    /// All three update fields feed RefreshUpdateStatusDisplay, so the status display follows a
    /// change to any one of them.
    /// </summary>
    partial void OnIsUpdateReadyBannerVisibleChanged(bool value) => RefreshUpdateStatusDisplay();

    [ObservableProperty] private string updateReadyVersion = string.Empty;

    partial void OnUpdateReadyVersionChanged(string value) => RefreshUpdateStatusDisplay();

    [ObservableProperty] private bool isUpdateDownloaded;

    partial void OnIsUpdateDownloadedChanged(bool value) => RefreshUpdateStatusDisplay();

    [ObservableProperty] private bool isDownloadingUpdate;

    [ObservableProperty] private bool isCheckingForUpdates;

    /// <summary>
    /// The default of true comes from the initializer, which does not save; each later change
    /// through the property calls SaveReceiverCastSettings.
    /// </summary>
    [ObservableProperty] private bool downloadUpdatesAutomatically = true;

    partial void OnDownloadUpdatesAutomaticallyChanged(bool value) => SaveReceiverCastSettings();

    [ObservableProperty] private bool isCloudActionsEnabled;

    partial void OnIsCloudActionsEnabledChanged(bool value)
    {
        // Only turning cloud actions on hides the cloud-disabled banner; turning them off does not
        // show it again.
        if (value)
        {
            IsCloudDisabledBannerVisible = false;
        }
    }

    [ObservableProperty] private bool isResourceSetupBannerVisible;

    [ObservableProperty] private bool isResourceSetupConsentRequired;

    partial void OnIsResourceSetupConsentRequiredChanged(bool value)
    {
        // Requiring consent hides the cloud-disabled banner, as enabling cloud actions does;
        // clearing the requirement leaves the banner unchanged.
        if (value)
        {
            IsCloudDisabledBannerVisible = false;
        }
    }
}
