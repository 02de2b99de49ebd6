/*
 * Defines the JSON model of a workspace file that lists project paths; with OptIn, only members
 * marked JsonProperty are serialized.
 */
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models
{
    #region Nested types

    [JsonObject(MemberSerialization.OptIn)]
    public class FbsWorkspaceFile
    {
        [JsonProperty("projects")]
        public List<string> Projects { get; set; } = new();

        public FbsWorkspaceFile(List<string> projects)
        {
            Projects = projects;
        }

        public FbsWorkspaceFile CreateInstanceWithAbsolutePaths(string workspaceFilePath)
        {
            // Resolves each entry against the workspace file's folder: "C:\ws\a.fbs" with "..\p\x"
            // gives "C:\p\x", while rooted entries stay as they are.
            var projects = Projects.Select(x => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(workspaceFilePath), x)));
            return new FbsWorkspaceFile(projects.ToList());
        }
    }
    #endregion Nested types
}
