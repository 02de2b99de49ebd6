/*
 * A version with annotation and string forms; ProductVersionComparer compares only Version.
 */
using System;

namespace ELREVIA.Installer
{
    public interface IProductVersion: IComparable<IProductVersion>, IEquatable<IProductVersion>
    {
        Version Version { get; }

        string VersionAnnotation { get; }

        string VersionString { get; }
    }
}
