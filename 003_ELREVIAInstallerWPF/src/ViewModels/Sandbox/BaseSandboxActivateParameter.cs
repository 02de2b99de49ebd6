/*
 * Carries the data a sandbox page receives when it is activated. The reference-typed properties
 * start as null! placeholders, so callers must set them before any page reads them.
 */
using System.Diagnostics.CodeAnalysis;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.ViewModels.Sandbox;

[ExcludeFromCodeCoverage(Justification = "No logic")]
public class BaseSandboxActivateParameter
{
    public string SandBoxPath { get; set; } = null!;
    public Installation Installation { get; set; } = null!;
    public bool IsWarning { get; set; } = false;
    public string FinishedText { get; set; } = null!;

    public string SandboxPurpose { get; set; } = null!;
}
