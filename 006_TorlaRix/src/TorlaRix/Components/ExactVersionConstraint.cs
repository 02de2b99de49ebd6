/*
 * Models a version constraint that only one version satisfies. It picks that version from a set of
 * candidates and formats itself through a resource string. It equals another instance of the same
 * runtime type that holds an equal version.
 */
using System;
using System.Collections.Generic;

namespace TorlaRix.Components;

[Serializable]
public class ExactVersionConstraint : VersionConstraint
{
    private readonly Version _version;

    public ExactVersionConstraint(Version version)
    {
        _version = version ?? throw new ArgumentNullException(nameof(version));
    }

    public Version Version => _version;

    /// <summary>
    /// Scans the candidates in order and returns the stored version on the first equal one. Returns
    /// null when none matches or the sequence is empty.
    /// </summary>
    public override Version FindVersionFast(IEnumerable<Version> versions)
    {
        if (versions is null)
            throw new ArgumentNullException(nameof(versions));

        foreach (var version in versions)
        {
            if (version.Equals(_version))
            {
                return _version;
            }
        }

        return null;
    }

    public override string ToString()
    {
        return string.Format(ValreFen.Utilities.Resources.ExactVersionConstraint, _version);
    }

    public override bool Equals(object obj)
    {
        if (obj is null || this.GetType() != obj.GetType())
            return false;
        ExactVersionConstraint other = (ExactVersionConstraint)obj;
        return _version.Equals(other._version);
    }

    public override int GetHashCode()
    {
        return _version.GetHashCode();
    }
}
