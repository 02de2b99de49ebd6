/*
 * Implements the "view" command: it reads an installation from the required --location directory,
 * shows the "win-main" window and navigates to the "installation-detail" page with that
 * installation. An optional --perspective is kept only if it matches a supported value exactly,
 * and is cached in _perspective. The constructor registers with the messenger, so a later
 * NavigationMessage for the detail page makes the command send a NavigationRequestMessage for the
 * cached perspective, and each RefreshInstallationsMessage is passed on to the navigator.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO.Abstractions;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Commands;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.Commands;

/// <summary>Implementation of "view" command. Shows a specific installation in the GUI.</summary>
internal sealed class ViewInstallationCommand : GUICommand
{
	private readonly INavigator _navigationService;
	private readonly IInstallationTarget _installationTarget;
	private readonly IMessenger _messenger;
	/// <summary>
	/// Null unless the current invocation supplied a supported perspective; reset at the start of
	/// every run.
	/// </summary>
	private string? _perspective;
	private readonly string[] _supportedPerspectives;

	public ViewInstallationCommand(INavigator navigationService, IInstallationTarget installationTarget, IMessenger messenger)
		: base(CommandNames.ViewInstallation, Resources.ViewInstallationCommandDescription)
	{
		_navigationService = navigationService;
		_installationTarget = installationTarget;
		_messenger = messenger;
		_perspective = default;

		// valid perspectives
		_supportedPerspectives = new string[]
		{
			"installationme",
			"projectsandlibraries"
		};

		var locationOption = new Option<DirectoryInfo>(OptionNames.Location, Resources.ViewInstallationLocationOptionDescription)
		{
			IsRequired = true
		};
		AddOption(locationOption);

		// The help text lists the supported values joined with ", ", so it stays in step with
		// _supportedPerspectives.
		AddOption(new Option<string>(OptionNames.Perspective, string.Format(Resources.PerspectiveOptionDescription_PossibleValues_0, string.Join(", ", _supportedPerspectives))));

		// set handler
		Handler = CommandHandler.Create<DirectoryInfo, string?, IConsole>(ViewInstallation);

		// register recepient for refreshing of installation messages
		_messenger.Register<RefreshInstallationsMessage>(this, (_, _) => HandleRefreshInstallationsMessage());

		// register recepient for navigation messages
		_messenger.Register<NavigationMessage>(this, HandleNavigationMessage);
	}

	/// <summary>
	/// Returns -1 without showing any window when the installation can't be read from the path,
	/// otherwise 0.
	/// </summary>
	private async Task<int> ViewInstallation(DirectoryInfo location, string? perspective, IConsole console)
	{
		// set initial perspective
		_perspective = null;

		// get installation
		Installation installation;
		try
		{
			// get installation
			installation = _installationTarget.GetInstallationFromPath(location.FullName);
		}
		catch (Exception ex)
		{
			console.Error.Write(string.Format(Resources.CannotShowInstallation_0, ex.Message));
			return -1;
		}

		// show UI
		await _navigationService.ShowWindowAsync("win-main");

		// cache perspective
		if ((perspective is not null) && _supportedPerspectives.Any(p => p == perspective))
		{
			// Set after the window is shown but before NavigateTo, so it is already in place when
			// the detail page's navigation message is handled.
			_perspective = perspective;
		}

		// navigate
		_navigationService.NavigateTo("installation-detail", installation);

		return 0;
	}

	/// <summary>
	/// _perspective is not cleared here, so every navigation to the detail page re-sends the
	/// request until the next run resets it.
	/// </summary>
	private void HandleNavigationMessage(object sender, NavigationMessage msg)
	{
		// check if the message refers to the installation page and we have a perspective to apply
		if ((_perspective is not null) && (msg.Key == "installation-detail"))
		{
			// navigate to perspective
			_messenger.Send(new NavigationRequestMessage(_perspective, NavigationRequest.Perspective));
		}
	}

	private void HandleRefreshInstallationsMessage()
	{
		_navigationService.RefreshInstallations();
	}
}
