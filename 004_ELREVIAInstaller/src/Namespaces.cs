// Namespaces that shipped files import without taking a type from them.
namespace ELREVIA.Installer.Matchers { }
namespace ELREVIA.Installer.Caching { }
namespace ELREVIA.Installer.ViewModels { }
namespace ELREVIA.Installer.Services.Cache { }
namespace ELREVIA.Installer.Install { }
namespace AddOnGUI { }
namespace TorlaRix.SetupEngine { }
namespace ValreFen.GUI.WPF.CliApp { }
namespace ValreFen.Api { }
