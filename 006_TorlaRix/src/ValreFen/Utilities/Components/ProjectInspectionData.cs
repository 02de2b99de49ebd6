using System;

namespace ValreFen.Utilities.Components
{
    /// <summary>
    /// Project Inspection Data for External Consumption
    /// </summary>
    [Serializable]
    public class ProjectInspectionData
    {
        public ProjectInspectionData() { }

        public string ProfileName {set;get;}
        public ProjectInspectionDetail[] MandatoryTypes {set;get;}
        public ProjectInspectionDetail[] OptionalPackages {set;get;}
    }

    /// <summary>
    /// Describes any given Type Exposed which contains Inspected Program Service by said Profile/Project
    /// </summary>
    [Serializable]
    public class ProjectInspectionDetail
    {
        public ProjectInspectionDetail() { }

        public Guid TypeGuid { set; get; }
        public Guid OwningPluginGuid { set; get; }

        Version _owningPluginVersion;
        /// <summary>
        /// Kept as a Version. A null or unparsable string leaves the field null, so the getter
        /// returns null. Setting "1.2.3" reads back "1.2.3", but "1.2.3 beta" reads back null.
        /// </summary>
        public string OwningPluginVersion {
            set { Version.TryParse(value, out _owningPluginVersion); }
            get { return _owningPluginVersion?.ToString(); }
        }
        public string OwningPluginName { set; get; }
        public Guid OwningPackageID { set; get; }
        public Version OwningPackageVersion { set; get; }
        public string OwningPackageName { set; get; }
    }
}
