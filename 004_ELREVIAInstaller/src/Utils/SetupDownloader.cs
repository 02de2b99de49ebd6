/*
 * Finds and downloads the setup matching a product name and a four-part version. Major, Minor and
 * Build select the repository key by generation, and Revision encodes patch and hotfix. Any
 * failure or missing key returns null instead of throwing.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.Services;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer.Utils
{
    public class SetupDownloader
    {
        public async Task<string?> DownloadSetupArtifact(ISetupRepositoryProvider setupRepositoryProvider, ISetupRepository setupRepository, string product, System.Version version, string? targetDir = null)
        {
            if (setupRepository == null) throw new ArgumentNullException(nameof(setupRepository));

            if (setupRepositoryProvider == null) throw new ArgumentNullException(nameof(setupRepositoryProvider));

            try
            {
                // Revision is set to zero so the comparison covers only the generation part of the
                // version.
                System.Version generation = new System.Version(version.Major, version.Minor, version.Build, 0);
                SetupKey? key = setupRepository.EnumerateKeys().ToEnumerable()
                    .Where(repoKey => repoKey.Product == product)
                    .Where(repoKey => repoKey.GenerationAsVersion() == generation)
                    .FirstOrDefault();

                if (key == null) return null;

                // Revision holds patch times ten plus hotfix: for example, 23 gives patch 2 and
                // hotfix 3. With no match, FirstOrDefault passes null on to GetSetup.
                var versions = setupRepository.EnumerateVersions(key)
                    .ToEnumerable()
                    .Where(repoVersion => repoVersion.Version.Patch == version.Revision / 10)
                    .Where(repoVersion => repoVersion.Version.Hotfix == (version.Revision % 10));

                return await setupRepositoryProvider.GetSetup(setupRepository, versions.FirstOrDefault(), null, default, targetDir);
            }
            catch
            {
            }
            // Reached when the catch above swallows any exception, including a null version
            // failing on the generation line.
            return null;
        }
    }
}
