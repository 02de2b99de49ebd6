/*
 * Lists the add-ons of an installation, or exports its configuration, to a file or the console.
 * GetAddOnsAsync resolves the installation from the location, then either passes it to
 * ExportAddOnConfig or writes one AddOnData per add-on through Common.WriteOutput. Any failure
 * along the way is reported on the console's error stream and turned into a return code of -1,
 * with 0 for success.
 */
using ValreFen.CLI;
using ValreFen.CLI.Data;
using ELREVIA.Installer.Services;
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using System.Linq;
using System.Threading.Tasks;


namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Command to list all add ons within an installation
    /// </summary>
    public sealed class GetAddOnsCommand : Command
    {
        private readonly IInstallationTarget _installationTarget;
        private readonly IInstallationImportExport _importExport;

        /// <summary>
        /// Creates a GetAddOns command
        /// </summary>
        /// <param name="installationTarget">The access to the installation</param>
        public GetAddOnsCommand(IInstallationTarget installationTarget, IInstallationImportExport installationImportExport) : base
            (
            "--getAddOns", Resources.GetAddOnsSwitchDescription
            )
        {
            _installationTarget = installationTarget;
            _importExport = installationImportExport;

            Add(new AdditionalFolderOption() { IsRequired = true });
            Add(new OutputFileOption());
            Add(new ExportOption());

            // System.CommandLine fills a GetAddOnsCommandParameters instance from the parsed
            // options and the console before calling GetAddOnsAsync.
            Handler = CommandHandler.Create<GetAddOnsCommandParameters>(GetAddOnsAsync);
        }

        /// <summary>
        /// Executes the task of getting the add ons
        /// </summary>
        /// <param name="args">All arguments</param>
        /// <returns>The returncode</returns>
        public async Task<int> GetAddOnsAsync(GetAddOnsCommandParameters args)
        {
            // A null result means the installation could not be resolved, so the command returns
            // -1 without writing anything further here.
            var installation = Common.GetInstallation(_installationTarget, args.Location, args.Console);

            if (installation == null)
            {
                return -1;
            }

            try
            {
                // The export also runs inside the try, so its file and serialization errors are
                // mapped the same way as those of the listing.
                if (args.Export)
                {
                    var result = await ExportAddOnConfig(installation, args.OutputFile!, args.Console);
                    return result;
                }

                await Common.WriteOutput(installation.AddOns.Select(a => new AddOnData(a)).ToList(), args.OutputFile, args.Console);
            }
            catch (UnauthorizedAccessException)
            {
                // This case is caught before the general one because access denied on the output
                // file gets its own message; every other exception is reported as a serialization
                // failure.
                args.Console.Error.Write(Resources.OutputFileAccessDeniedError);
                return -1;
            }
            catch (Exception)
            {
                args.Console.Error.Write(Resources.SerializationFailed);
                return -1;
            }

            return 0;
        }

        private async Task<int> ExportAddOnConfig(Installer.Models.Installation installation, FileInfo outputFile, IConsole console)
        {
            // With a file, the exporter writes to that path directly; otherwise the export goes
            // through an in-memory buffer so that it can be echoed to the console.
            if (outputFile != null)
            {
                _importExport.ExportInstallationConfiguration(installation, outputFile.FullName);
                return 0;
            }

            using MemoryStream buffer = new MemoryStream();
            _importExport.ExportInstallationConfiguration(installation, buffer);
            // Rewinding is needed because the reader would otherwise start wherever the export
            // left the stream, at the end of what it wrote, and print nothing.
            buffer.Position = 0;

            using StreamReader sr = new StreamReader(buffer);
            string configAsString = await sr.ReadToEndAsync();
            console.Out.Write(configAsString);

            return 0;
        }
    }

    /// <summary>
    /// Arguments of get add ons command
    /// </summary>
    public sealed class GetAddOnsCommandParameters
    {
        /// <summary>
        /// The installation location
        /// </summary>
        public string Location
        {
            get; set;
        }

        /// <summary>
        /// An optional output file
        /// </summary>
        public FileInfo OutputFile
        {
            get; set;
        }

        /// <summary>
        /// The access to the console input an output
        /// </summary>
        public IConsole Console
        {
            get; set;
        }

        /// <summary>
        /// The export option
        /// </summary>
        public bool Export
        {
            // When true, GetAddOnsAsync exports the installation configuration instead of listing
            // the add-ons.
            get;
            set;
        }
    }
}
