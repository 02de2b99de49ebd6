using System.Collections.Generic;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// The properties of one management query result.
    /// </summary>
    public interface IManagementObject
    {
        Dictionary<string, object> Property { get; }
    }
}
