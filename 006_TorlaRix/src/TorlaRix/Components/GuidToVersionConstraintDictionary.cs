/*
 * Typed wrapper over the non-generic DictionaryBase that maps Guid keys to VersionConstraint
 * values.
 */
using System;
using System.Collections;

namespace TorlaRix.Components;

[Serializable]
public class GuidToVersionConstraintDictionary : DictionaryBase
{
    public VersionConstraint this[Guid key]
    {
        get
        {
            // A missing key yields null, because the underlying Hashtable returns null and the
            // cast passes it through.
            return (VersionConstraint)Dictionary[key];
        }
        set
        {
            Dictionary[key] = value;
        }
    }

    public void Add(Guid key, VersionConstraint value)
    {
        Dictionary.Add(key, value);
    }

    public void Remove(Guid key)
    {
        Dictionary.Remove(key);
    }
}
