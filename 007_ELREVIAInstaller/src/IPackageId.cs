using System;

namespace ELREVIA.Installer
{
    /// <summary>
    /// Describes a single loader repository package.
    /// </summary>
    public interface IPackageId
    {
        /// <summary>
        /// The second identifier is optional.
        /// </summary>
        Guid Id { get; }
        string? Id2 { get; }
        Version Version { get; }
    }
}
