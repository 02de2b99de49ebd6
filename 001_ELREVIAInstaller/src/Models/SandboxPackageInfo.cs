/*
 * Pairs a package Guid Id with a MaxVersion value, mapped with System.Text.Json.
 */
using System;
using System.Text.Json.Serialization;

namespace ELREVIA.Installer.Models
{
    public class SandboxPackageInfo
    {
        [JsonPropertyName(@"Id")]
        public Guid Id { get; set; }

        [JsonPropertyName(@"MaxVersion")]
        public Version MaxVersion { get; set; }
    }
}
