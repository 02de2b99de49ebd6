/*
 * A package configuration entry mapped with System.Text.Json: a Guid Id, a string Id2, flags for
 * hiding from the UI, skipping installation and marking a prerequisite, and an info text.
 */
using System;
using System.Text.Json.Serialization;

namespace ELREVIA.Installer.Models
{
    public sealed class PackageConfig
    {
        [JsonPropertyName(@"Id")]
        public Guid Id { get; set; }

        [JsonPropertyName(@"Id2")]
        public string Id2 { get; set; }

        [JsonPropertyName(@"HideInUI")]
        public bool HideInUI { get; set; }

        [JsonPropertyName(@"NoInstall")]
        public bool NoInstall { get; set; }

        [JsonPropertyName(@"Info")]
        public string Info { get; set; }

        [JsonPropertyName(@"IsPrerequisite")]
        public bool IsPrerequisite { get; set; }
    }
}
