// Namespaces that shipped files of the desktop program import without taking a type from them.
namespace ELREVIA.Installer.WPF.ApplicationStates { }
namespace ELREVIA.Installer.WPF.Dialog { }
namespace ELREVIA.Installer.WPF.ServicesLib { }
namespace ELREVIA.Installer.WPF.Utils.AsyncHandling { }
namespace ELREVIA.Installer.WPF.Utils.Model { }
namespace ELREVIA.Installer.WPF.ViewModels.Apps { }
namespace ELREVIA.Installer.WPF.ViewModels.Dialog { }
namespace ELREVIA.Installer.WPF.Views.SetupConfiguration { }
namespace AP.Diagnostics { }
namespace AP.ComponentModel { }
