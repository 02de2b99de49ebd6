namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// Where a package to be installed can be had.
    /// </summary>
    public enum PackageAvailability
    {
        None,
        /// <summary>Listed in the repository, not yet checked.</summary>
        Repository,
        /// <summary>Can be downloaded from the repository.</summary>
        Downloadable,
        /// <summary>The package file is on this machine.</summary>
        Local,
        /// <summary>The package file is at hand: the same as <see cref="Local"/>.</summary>
        Available = Local,
        /// <summary>Needed but found nowhere.</summary>
        Missing,
        /// <summary>Not offered for this installation.</summary>
        NotAvailable
    }
}
