/*
 * Typed wrapper over the non-generic DictionaryBase that maps Guid keys to bool flags.
 */
using System;
using System.Collections;

namespace TorlaRix.Components;

[Serializable]
public class GuidToBoolDictionary : DictionaryBase
{
    public bool this[Guid key]
    {
        get
        {
            // A missing key reads as false instead of throwing.
            return Dictionary.Contains(key) && (bool)Dictionary[key];
        }
        set
        {
            Dictionary[key] = value;
        }
    }

    public void Add(Guid key, bool value)
    {
        Dictionary.Add(key, value);
    }

    public void Remove(Guid key)
    {
        Dictionary.Remove(key);
    }
}
