/*
 * A named, timestamped list of installer actions. Json.NET's opt-in mode writes only Name,
 * TimeStamp and Actions, while FilePath stays in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class InstallerPlan
    {
        #region Properties

        [JsonProperty(nameof(Name))]
        public string Name { get; set; }

        [JsonProperty(nameof(TimeStamp))]
        public DateTime TimeStamp { get; set; }

        [JsonProperty(nameof(Actions))]
        public List<ELREVIA.Installer.Services.IInstallerAction> Actions { get; set; }

        [JsonIgnore]
        public string FilePath { get; set; }

        #endregion // Properties

        /// <summary>
        /// Used by Json.NET to supply name and actions. TimeStamp is not a constructor parameter,
        /// so the deserializer sets it afterwards through its property setter, replacing the value
        /// set at construction.
        /// </summary>
        [JsonConstructor]
        public InstallerPlan(string name, params ELREVIA.Installer.Services.IInstallerAction[] actions)
            : this(actions, name)
        {
        }

        public InstallerPlan(IEnumerable<ELREVIA.Installer.Services.IInstallerAction> actions, string name = null)
        {
            // Local time at construction, so plans built in code are stamped with their creation
            // time.
            TimeStamp = DateTime.Now;

            // Materialized into a new list; a null sequence makes ToList throw
            // ArgumentNullException.
            Actions = actions.ToList();

            Name = name;
        }
    }
}
