/*
 * Keeps the dashboard's list of local installation cards, a filtered view of it, and a background
 * loop that triggers an update check once the daily interval has passed and records when it did.
 * ActivateAsync builds the cards and broadcasts InstallationsUpdatedMessage. This class handles
 * that message itself by starting the update loop and refreshing the filtered list. Filter
 * messages run SetInstallationFilter on the thread pool, which starts one match task per card and
 * cancels the previous round through a shared token source. Standby stops the loop and writes the
 * check time and most-recent patch data back to settings, with sandbox installations saved through
 * their own call.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.InstallationSearch;
using ELREVIA.Installer.Services.Update;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels.InstallationCard;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.CommandLine.Parsing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// Pairs an add-on with the add-ons it depends on; both properties are init-only and may be null.
/// </summary>
public class PackageDependency
{
    #region Properties

    /// <summary>
    /// Dependent Addon
    /// </summary>
    public AddOn? AddOn { get; init; }

    /// <summary>
    /// list of addons this one depends on.
    /// </summary>
    public List<AddOn>? DependsOn { get; init; }

    #endregion
}

public sealed class InstallationsViewModel : ViewModelBase, IInstallationsViewModel
{
    #region Fields

    /// <summary>
    /// Interval for checking for new updates.
    /// </summary>
    private readonly TimeSpan UpdateCheckInterval = TimeSpan.FromDays(1);

    private readonly IInstallationTarget _installationTarget;

    private readonly IUpdateService _updateService;

    private readonly ILogger _logger;

    private readonly INavigator _navigator;

    private readonly ISettingsProvider _settingsProvider;

    private readonly ITime _time;

    private readonly IInstallationSearchService _installationSearchService;

    /// <summary>
    /// Updates the installations dashboard to show progress information.
    /// </summary>
    private ObservableTask? _updateCheckTask;

    /// <summary>
    /// When UI was present and last successful update check happened.
    /// </summary>
    private DateTime? _lastPatchUpdateCheck = null;

    /// <summary>
    /// When the next update of settings should be done.
    /// </summary>
    private DateTime _nextUpdateCheck;

    /// <summary>
    /// Cancels running filter lookups when the filter changes.
    /// </summary>
    private CancellationTokenSource _filterCancellation = new();

    /// <summary>
    /// The last filter text.
    /// </summary>
    string? _lastFilterText = null;

    /// <summary>
    /// Category text dictionary
    /// </summary>
    readonly Dictionary<string, string> _categoryTexts = [];

    #endregion

    #region Constructors

    /// <summary>
    /// Registers four message handlers. A CheckForUpdatesMessage only moves the next check time to
    /// now, so a running loop fires at its next 2-second poll. Filter messages are pushed to the
    /// thread pool without being awaited.
    /// </summary>
    public InstallationsViewModel(
        IInstallationTarget installationTarget,
        IUpdateService updateService,
        ILogger<IInstallationsViewModel> logger,
        IDispatcher dispatcher,
        INavigator navigator,
        ISettingsProvider settingsProvider,
        ITime time,
        IMessenger messenger,
        IInstallationSearchService installationSearchService)
        : base(messenger)
    {
        _installationTarget = installationTarget;
        _logger = logger;
        _navigator = navigator;
        _settingsProvider = settingsProvider;
        _time = time;
        _installationSearchService = installationSearchService;
        _updateService = updateService;

        // Maps the category keys found in search results to localized headings; keys without an
        // entry are shown unchanged in the card text.
        _categoryTexts.Add("Installation Name", Resources.InstallationName);
        _categoryTexts.Add("Version", Resources.Version);
        _categoryTexts.Add("Package Name", Resources.Header_AddOns);

        Installations = new ViewModelCollection<IInstallationCardViewModel>(dispatcher);
        FilteredInstallations = new ViewModelCollection<IInstallationCardViewModel>(dispatcher);

        Messenger.Register<InstallationsUpdatedMessage>(this, (_, _) => OnInstallationsUpdated());
        Messenger.Register<RefreshInstallationsMessage>(this, async (_, _) => await HandleRefreshInstallationsMessage());
        Messenger.Register<CheckForUpdatesMessage>(this, (_, _) => _nextUpdateCheck = _time.Now);
        Messenger.Register<InstallationFilterMessage>(this, (_, message) =>
        {
            Task.Run(async () => await SetInstallationFilter(message.FilterText));
        });
    }

    #endregion

    #region Properties

    public IViewModelCollection<IInstallationCardViewModel> Installations { get; }

    public IViewModelCollection<IInstallationCardViewModel> FilteredInstallations { get; }

    #endregion

    #region Methods

    /// <inheritdoc />
    public async Task ActivateAsync(object? parameter)
    {
        await Task.Run(() =>
        {
            try
            {
                // Cards are ordered by generation, newest first. Each is created through the
                // service provider, so its other constructor arguments come from DI while the
                // installation is passed in directly.
                Installations.Initialize(_installationTarget.GetLocalInstallations()
                    .OrderByDescending(i => i.ProductId.Generation)
                    .Select(inst => ActivatorUtilities.CreateInstance<InstallationCardViewModel>(AppServices.ServiceProvider, inst)));

                // This instance receives the message too, which starts the update loop and fills
                // FilteredInstallations.
                Messenger.Send(new InstallationsUpdatedMessage([.. Installations.Items.Select(vm => vm.Installation)]));
            }
            catch (Exception ex)
            {
                // Any failure, including one while creating a card, is logged and shown as a
                // notification instead of being thrown, so ActivateAsync still completes.
                _logger.LogError(ex, "Failed to get Installations");
                Messenger.Send(new NotificationMessage(Resources.NotificationFailedToGetInstallations));
            }
        });
    }

    /// <summary>
    /// Filters the installations by the given text.
    /// </summary>
    private Task SetInstallationFilter(string? filterText)
    {
        FilteredInstallations.Clear();
        // The text is kept so OnInstallationsUpdated can apply the same filter again after the
        // card list changes.
        _lastFilterText = filterText;

        // Cancelling the old source stops the previous round's match tasks. Each round gets a
        // fresh source whose token the new tasks capture.
        _filterCancellation.Cancel();
        _filterCancellation.Dispose();
        _filterCancellation = new CancellationTokenSource();
        var filterToken = _filterCancellation.Token;

        foreach (var installationCard in Installations.Items)
        {
            // Fire-and-forget: matches are added in the order they finish rather than in list
            // order, and the method returns before any of them completes.
            _ = Task.Run(() =>
            {
                // The token is captured when the filter is set, so a task that starts after a later
                // filter change still sees its own cancelled token.
                var result = _installationSearchService.IsMatchingInstallation(installationCard.Installation, filterText, filterToken);

                // Cards that do not match, or that belong to a round already replaced, are
                // dropped.
                if (!result.IsMatch || filterToken.IsCancellationRequested)
                {
                    return;
                }

                installationCard.FilterText = result.FilterText;
                FilteredInstallations.Add(installationCard);
                SetInstallationCardFilterText(result, installationCard);
            });
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds one block per result category: a newline, the heading, a colon, then each value on
    /// its own line. Example: {"Version": ["1.2", "1.3"]} gives newline "Version: " newline "1.2"
    /// newline "1.3", with the heading localized.
    /// </summary>
    private void SetInstallationCardFilterText(SearchResult result, IInstallationCardViewModel installationCard)
    {
        StringBuilder text = new();
        foreach (var textEntry in result.ResultTexts)
        {
            StringBuilder textEntryValues = new();
            string categoryEntry = textEntry.Key;
            List<string> resultList = textEntry.Value;

            foreach (var singleValue in resultList)
            {
                textEntryValues.Append($"{Environment.NewLine}{singleValue}");
            }

            if (_categoryTexts.TryGetValue(categoryEntry, out var resultString))
            {
                text.Append($"{Environment.NewLine}{resultString}: {textEntryValues.ToString()}");
            }
            else
            {
                text.Append($"{Environment.NewLine}{categoryEntry}: {textEntryValues.ToString()}");
            }
        }

        installationCard.FoundFilteredInstallations = text.ToString();
    }

    /// <inheritdoc />
    public void Standby()
    {
        // With the field set to null, the next InstallationsUpdatedMessage starts a new loop.
        _updateCheckTask?.Cancel();
        _updateCheckTask = null;

        // Not forced, so it saves only a check time that differs from the stored one and is at
        // least 10 seconds old.
        UpdateSettings();
    }

    /// <summary>
    /// Starts the update check and refreshes the filtered installations.
    /// </summary>
    private void OnInstallationsUpdated()
    {
        // While a loop is still running, the method returns early and the filtered list is not
        // refreshed. It continues only when there is no task or the task has finished.
        if (_updateCheckTask != null)
        {
            if (_updateCheckTask.Task?.IsCompleted != true)
            {
                return;
            }
        }

        _updateCheckTask?.Cancel();

        _updateCheckTask = new ObservableTask(Resources.TaskInstallationsDashboardUpdateCheck);
        var ct = _updateCheckTask.CancellationToken;
        // The token goes to both Task.Run and the loop, so cancelling the ObservableTask ends the
        // loop at its next poll.
        _updateCheckTask.Task = Task.Run(() => CheckForUpdatesAsync(ct), ct);

        // If the filtered list is empty it gets every card; otherwise the last filter text runs
        // again against the current cards.
        if(FilteredInstallations.Count == 0)
        {
            foreach (var item in Installations.Items)
            {
                FilteredInstallations.Add(item);
            }
        }
        else
        {
            SetInstallationFilter(_lastFilterText);
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private async Task<bool> CheckForUpdatesAsync(CancellationToken ct)
    {
        // Starts from the stored time, so a check is due one day after the last recorded one.
        // Example: a stored time of 10:00 yesterday makes the next check due at 10:00 today.
        _lastPatchUpdateCheck = _settingsProvider.GetSettings().LastPatchCheck;
        _nextUpdateCheck = _lastPatchUpdateCheck.Value + UpdateCheckInterval;

        // The delays ignore the token, so cancellation is only seen between them, up to 8 seconds
        // later.
        await _time.Delay(TimeSpan.FromSeconds(8), CancellationToken.None);

        while (!ct.IsCancellationRequested)
        {
            await _time.Delay(TimeSpan.FromSeconds(2), CancellationToken.None);

            // The token is checked again after the wait, so a cancel that arrives during the delay
            // skips the check.
            if (_time.Now > _nextUpdateCheck && !ct.IsCancellationRequested)
            {
                _updateService.TriggerUpdateCheck();
                _lastPatchUpdateCheck = _time.Now;
                _nextUpdateCheck = _time.Now + UpdateCheckInterval;

                // Forced so the new time is saved even though it is less than 10 seconds old.
                UpdateSettings(true);
                await _time.Delay(TimeSpan.FromSeconds(8), CancellationToken.None);
            }
        }

        return true;
    }

    /// <summary>
    /// Store last patch check time.
    /// </summary>
    private void UpdateSettings(bool force = false)
    {
        _settingsProvider.UpdateSettings(settings =>
        {
            // Example: if the last check was 5 seconds ago, 5 < 10 and false is returned, which
            // reports that nothing changed.
            if (!force)
            {
                // Don't update if nothing changed or changes too recent.
                if (!_lastPatchUpdateCheck.HasValue
                    || _lastPatchUpdateCheck.Value == settings.LastPatchCheck
                    || (_time.Now - _lastPatchUpdateCheck.Value).TotalSeconds < 10)
                {
                    return false;
                }
            }

            // A forced call still needs a value; the loop always sets one before forcing.
            if (!_lastPatchUpdateCheck.HasValue)
            {
                return false;
            }

            settings.LastPatchCheck = _lastPatchUpdateCheck.Value;

            // Non-sandbox installations are stored by info key. A new key gets the installation's
            // whole settings object, while an existing entry only has its most-recent fields
            // synced.
            foreach (var inst in Installations.Items.Select(vm => vm.Installation).Where(inst => inst.Info is not ISandboxInstallationInfo))
            {
                if (!settings.Installations.TryGetValue(inst.Info.Key(), out InstallationSettings? value))
                {
                    settings.Installations[inst.Info.Key()] = inst.Settings;
                }
                else
                {
                    UpdateMostRecent(inst, value);
                }
            }

            return true;
        });

        // Sandbox installations use a separate provider call, which runs on every UpdateSettings
        // call, even when the main update returned false.
        foreach (var installation in Installations.Items.Select(vm => vm.Installation).Where(inst => inst.Info is ISandboxInstallationInfo))
        {
            _settingsProvider.UpdateSandBoxSettings(installation.Info, settings =>
            {
                UpdateMostRecent(installation, settings);
                return true;
            });
        }
    }

    /// <summary>
    /// Copies the most-recent patch and updates values from the installation into the stored
    /// settings, assigning each one only when it differs.
    /// </summary>
    private void UpdateMostRecent(Installation installation, InstallationSettings settings)
    {
        if (settings.MostRecentPatch != installation.Settings.MostRecentPatch)
        {
            settings.MostRecentPatch = installation.Settings.MostRecentPatch;
        }
        if (settings.MostRecentUpdates != installation.Settings.MostRecentUpdates)
        {
            settings.MostRecentUpdates = installation.Settings.MostRecentUpdates;
        }
    }

    private async Task HandleRefreshInstallationsMessage()
    {
        // The refresh happens only while the installations page is showing; on any other page the
        // message is ignored.
        if (_navigator.CurrentPageKey == "installations")
        {
            await _navigator.RefreshAsync();
        }
    }

    #endregion
}
