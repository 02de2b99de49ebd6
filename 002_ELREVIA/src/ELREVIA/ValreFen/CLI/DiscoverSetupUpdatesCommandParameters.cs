using ELREVIA.Installer;
using ELREVIA.Installer.Services;
using Deployment.Repository.ErrorHandling;
using Deployment.Repository.Versioning;
using Deployment.UpdateScheduler;
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using ELREVIA.ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Arguments for the discover setup updates sub command
    /// </summary>
    public sealed class DiscoverSetupUpdatesCommandParameters
    {
        /// <summary>
        /// The installation location
        /// </summary>
        public string Location
        {
            get; set;
        }

        /// <summary>
        /// The installation channel
        /// </summary>
        public string Channel
        {
            get; set;
        }

        /// <summary>
        /// The update channel description as file
        /// </summary>
        public FileInfo ChannelFile
        {
            // Binding is by property name, so renaming this property would leave it unset.
            get; set;
        }

        /// <summary>
        /// The file to store the output in
        /// </summary>
        public FileInfo OutputFile
        {
            get; set;
        }

        /// <summary>
        /// The access to console input and output
        /// </summary>
        public IConsole Console
        {
            // Filled in by the command-line binder with the console of the current invocation.
            get; set;
        }

        /// <summary>
        /// Use force mode?
        /// </summary>
        public bool Force
        {
            // Binding is by property name, so this must match the option name for the value to
            // arrive.
            get; set;
        }
    }
}
