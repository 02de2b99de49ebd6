/*
 * Converts an installer add-on model into a JSON-serializable snapshot: the converting constructor
 * copies the scalar fields and wraps the package id, required installer version and each reference
 * in their data types, while the parameterless constructor leaves reference-typed properties null.
 */
using System.Collections.Generic;
using System.Linq;
using Deployment.Repository.Package.Metadata;
using Newtonsoft.Json;

namespace ValreFen.CLI.Data
{
    /// <summary>
    /// With OptIn, only members marked JsonProperty are serialized, each keyed by its own property
    /// name.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class AddOnData
    {
        [JsonProperty(nameof(Package))]
        public PackageIdData Package { get; }

        [JsonProperty(nameof(Name))]
        public string Name { get; }

        [JsonProperty(nameof(Vendor))]
        public string Vendor { get; }

        [JsonProperty(nameof(Description))]
        public string Description { get; }

        [JsonProperty(nameof(Copyright))]
        public string Copyright { get; }

        [JsonProperty(nameof(LocalKey))]
        public long LocalKey { get; }

        [JsonProperty(nameof(Timestamp))]
        public string Timestamp { get; }

        [JsonProperty(nameof(RequiredInstallerVersion))]
        public PackageVersionData RequiredInstallerVersion { get; }

        [JsonProperty(nameof(References))]
        public List<PackageReferenceData> References { get; }

        [JsonProperty(nameof(HideInUI))]
        public bool HideInUI { get; }

        /// <summary>
        /// The null! values only silence nullable warnings, so these properties may really be null;
        /// HideInUI stays false.
        /// </summary>
        public AddOnData()
        {
            Package = null!;
            Name = null!;
            Vendor = null!;
            Description = null!;
            Copyright = null!;
            LocalKey = 0;
            Timestamp = null!;
            RequiredInstallerVersion = null!;
            References = null!;
        }

        public AddOnData(ELREVIA.Installer.Models.AddOn source)
        {
            Package = new PackageIdData(source.Package);
            Name = source.Name;
            Vendor = source.Vendor;
            Description = source.Description;
            Copyright = source.Copyright;
            LocalKey = source.LocalKey;
            Timestamp = source.Timestamp;
            HideInUI = source.HideInUI;
            // A missing source version stays null instead of becoming a wrapper.
            RequiredInstallerVersion = source.RequiredInstallerVersion != null ? new PackageVersionData(source.RequiredInstallerVersion) : null!;
            // A null source list yields null, not an empty list; otherwise references are wrapped
            // in their original order.
            References = source.References?.Select(r => new PackageReferenceData(r)).ToList()!;
        }
    }
}
