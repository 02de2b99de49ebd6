/*
 * Code-behind that sets the view model as DataContext and listens on the messenger for perspective
 * navigation requests, selecting the installed, browse or updates tab by key; other keys and
 * request types are ignored.
 */
using System;
using System.Threading;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.ViewModels;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.Views;

/// <summary>
/// Interaction logic for InstallationDetailView.xaml
/// </summary>
[ExcludeFromCodeCoverage]
public partial class InstallationDetailView
{
    public InstallationDetailView(InstallationDetailViewModel viewModel, IMessenger messenger)
    {
        InitializeComponent();
        DataContext = viewModel;
        messenger.Register<NavigationRequestMessage>(this, ProcessNavigationRequestMessage);
    }

    private void ProcessNavigationRequestMessage(object sender, NavigationRequestMessage msg)
    {
        // Null messages and requests other than Perspective return early.
        if (msg?.Request != NavigationRequest.Perspective) { return; }
        switch (msg.Key)
        {
            case "installed":
                SwitchTab(tabInstalled);
                break;
            case "browse":
                SwitchTab(tabBrowse);
                break;
            case "updates":
                SwitchTab(tabUpdates);
                break;
        }
    }

    private void SwitchTab(TabItem tabItem)
    {
        // Selection is queued on the dispatcher, and the 50 ms Sleep blocks the UI thread before
        // the tab changes.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            //let's wait for animation
            Thread.Sleep(50);

            tabControlPackages.SelectedItem = tabItem;
        }));
    }
}
