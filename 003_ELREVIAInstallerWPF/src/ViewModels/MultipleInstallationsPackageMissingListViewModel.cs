/*
 * Plain data holder pairing each installation with a string, plus a header text.
 */
using System.Collections.Generic;

using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.ViewModels;

public class MultipleInstallationsPackageMissingListViewModel
{
    public Dictionary<Installation, string> Installations { get; set; }

    public string InfoHeader { get; set; }
}
