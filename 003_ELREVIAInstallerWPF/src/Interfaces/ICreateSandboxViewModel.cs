/*
 * Extends the new-product-installation view-model contract with an editable sandbox directory path
 * and a RelayCommand for choosing that folder.
 */
using System.IO.Abstractions;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.Views;
using CommunityToolkit.Mvvm.Input;

namespace ELREVIA.Installer.WPF.Interfaces;

/// <summary>
/// Interface for the <see cref="CreateSandboxViewModel"/>
/// </summary>
public interface ICreateSandboxViewModel : INewProductInstallationViewModelBase
{
    string SandboxDirectory { get; set; }
    RelayCommand SelectSandboxFolder { get; }
}
