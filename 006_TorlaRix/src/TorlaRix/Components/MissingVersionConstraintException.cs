/*
 * Exception that records the type Guid, and the Profile, for which no version constraint was
 * found.
 */
using System;

namespace TorlaRix.Components;

public class MissingVersionConstraintException : ComponentManagerException
{
    private Guid _typeGuid;
    private Profile _profile;

    public MissingVersionConstraintException(Guid typeGuid, Profile profile)
    {
        _typeGuid = typeGuid;
        _profile = profile;
    }

    public Guid TypeGuid => _typeGuid;

    public Profile Profile => _profile;

    public override string Message
    {
        get
        {
            // The "B" format prints the Guid in braces with hyphens. The profile is not part of
            // the message.
            return string.Format("Missing Version Contraint: {0}", _typeGuid.ToString("B"));
        }
    }
}
