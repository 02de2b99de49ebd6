/*
 * Pairs an add-on model with an installation model in one read-only object, so both travel
 * together as a single parameter.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ELREVIA.Installer.WPF.ViewModels.PackageInformation;

[ExcludeFromCodeCoverage( Justification = "No functionality inside" )]
public class PackageInformationParameter
{
    public PackageInformationParameter(Models.AddOn addOn, Models.Installation installation)
    {
        // Both arguments are required, and null throws here, so neither getter returns null.
        AddOn = addOn ?? throw new ArgumentNullException(nameof(addOn));
        Installation = installation ?? throw new ArgumentNullException(nameof(installation));
    }

    public Models.AddOn AddOn { get; }

    public Models.Installation Installation { get; }
}
