/*
 * Holds a management object's values in a string-keyed property dictionary that starts empty.
 */
using System.Collections.Generic;

namespace ELREVIA.Installer.Services;

public class DefaultManagementObject : IManagementObject
{
    public DefaultManagementObject()
    {
        this.Property = new Dictionary<string, object>();
    }

    public Dictionary<string, object> Property { get; set; }
}
