/*
 * Wizard page that shows a text summary of the configuration gathered by earlier pages and offers
 * to save that configuration to a file. Execute stores the shared ConfigurationParameter, relabels
 * the host's button and builds Text from it. ValidateAsync opens a save dialog; if the user picks
 * a valid path, it exports the version and add-ons through the import/export service and sends a
 * notification message. ValidateAsync returns true in every case, so cancelling the dialog or
 * choosing an invalid path still lets the wizard move on.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.ViewModels.Parameters;
using ELREVIA.Installer.WPF.ViewModels.Wizard;
using CommunityToolkit.Mvvm.Messaging;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.WPF.ViewModels.SetupConfiguration;

public class PageConfigurationOverviewViewModel : ViewModelBase, IWizardPage
{
	private readonly IInstallationImportExport _importExport;
	private readonly IDialogService _dialogService;
	private string _text;
	private ConfigurationParameter _configurationParameter;

	public PageConfigurationOverviewViewModel(IInstallationImportExport importExport, IDialogService dialogService)
	{
		_importExport = importExport;
		_dialogService = dialogService;
	}

	public string Text
	{
		get => _text;
		private set => SetProperty(ref _text, value);
	}

	public Task Execute(object parameter, CancellationToken cancellationToken, IWizardHost host)
	{
		_configurationParameter = parameter as ConfigurationParameter;

		// A null parameter leaves the page as it was, with no button text change and no summary.
		if (parameter == null)
		{
			return Task.CompletedTask;
		}
		_configurationParameter = (ConfigurationParameter)parameter;
		host.SetButtonText(Resources.Create);
		Text = CreateText();
		return Task.CompletedTask;
	}

	public Task Standby()
	{
		return Task.CompletedTask;
	}

	public Task<bool> ValidateAsync()
	{
		// SaveFile reports whether the user chose a file. On cancel nothing is exported, but the
		// page still validates.
		if (_dialogService.SaveFile(out FileInfo file, Resources.FileFilter_Config))
		{
			ExportConfig(file.FullName);
		}
		return Task.FromResult(true);
	}

	/// <summary>
	/// Builds the heading, then the setup block only when Setup, Version and a nonzero Architecture
	/// are all set, then an empty line in either case, then the add-on block if any add-ons exist.
	/// With no setup and no add-ons, the result is the heading followed by two blank lines.
	/// </summary>
	private string CreateText()
	{
		StringBuilder builder = new StringBuilder();
		builder.AppendLine("==== Configuration overview ====");
		builder.AppendLine();

		// Setup Section
		if (_configurationParameter.Setup != null && _configurationParameter.Version != null && _configurationParameter.Architecture != 0)
		{
			builder.AppendLine(CreateSetupText());
		}
		builder.AppendLine();

		// Addon Section
		if (_configurationParameter.AddOns != null && _configurationParameter.AddOns.Any())
		{
			builder.AppendLine(CreateAddOnText());
		}

		return builder.ToString();
	}

	private string CreateSetupText()
	{
		StringBuilder builder = new StringBuilder("Create Installation");
		// Produces two lines: "Create Installation", then a tab-indented "Version: ..." using the
		// version's ToString.
		builder.AppendLine().Append('\t').Append($"Version: {_configurationParameter.Version}");
		return builder.ToString();
	}

	private string CreateAddOnText()
	{
		// The header has no trailing newline because each package adds its own line break before
		// it. The block therefore ends without a newline, and CreateText's AppendLine supplies it.
		StringBuilder builder = new StringBuilder("Install Packages");
		foreach (PackageInfo packageInfo in _configurationParameter.AddOns)
		{
			// Each package is listed with its version, e.g. "- Foo, Version 1.2.3".
			builder.AppendLine().Append('\t').Append("- ").Append(packageInfo.Name).Append($", Version {packageInfo.Version}");
		}
		return builder.ToString();
	}

	private void ExportConfig(string name)
	{
		// An invalid path returns silently, so nothing is exported and no notification is sent.
		if (!IOUtils.IsValidFilePath(name, true))
		{
			return;
		}
		_importExport.ExportInstallationConfiguration(_configurationParameter.Version, _configurationParameter.AddOns, name);
		// The notification is sent only after the export call returns. An exception from the
		// export escapes ValidateAsync before any message is sent.
		Messenger.Send(new NotificationMessage(Resources.InstallationConfigExported));
	}
}
