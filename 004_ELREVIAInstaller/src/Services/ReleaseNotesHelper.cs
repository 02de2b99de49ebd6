/*
 * Builds URLs for the release or teaser notes of packages and setups. It returns the first URL
 * that the notes server answers with a success status. Each lookup first tries a path that
 * contains the UI language code, then the same path without it, and returns null if neither one
 * answers. Each probe is a blocking HTTP GET with a short timeout, so a single lookup can hold the
 * calling thread for about a second.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading;

using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Services
{
    [ExcludeFromCodeCoverage]
    internal static class ReleaseNotesHelper
    {
        private const string TeaserNotes = "teaser_notes.html";

        private const string ReleaseNotes = "release_notes.html";

        private static string ServerUrl => "https://notes-server.example/";

        internal static string GetReleaseNotesUrl(ArtifactId<PackageKey, SemanticVersion> package)
        {
            return BuildNotesUrl(package, false);
        }

        internal static string GetTeaserNotesUrl(ArtifactId<PackageKey, SemanticVersion> package)
        {
            return BuildNotesUrl(package, true);
        }

        internal static string GetTeaserNotesUrl(ArtifactId<SetupKey, SetupVersion> id)
        {
            return BuildNotesUrl(id, teaser: true);
        }

        private static string BuildNotesUrl(ArtifactId<PackageKey, SemanticVersion> package, bool teaser)
        {
            var resultUrl = BuildUrl(package, teaser, true);
            if (WebsiteExists(resultUrl))
            {
                return resultUrl;
            }

            //Fallback no language
            resultUrl = BuildUrl(package, teaser, false);
            if (WebsiteExists(resultUrl))
            {
                return resultUrl;
            }

            return null;
        }

        private static string BuildNotesUrl(ArtifactId<SetupKey, SetupVersion> id, bool teaser)
        {
            var resultUrl = BuildUrl(id, teaser, true);
            if (WebsiteExists(resultUrl))
            {
                return resultUrl;
            }

            //Fallback no language
            resultUrl = BuildUrl(id, teaser, false);
            if (WebsiteExists(resultUrl))
            {
                return resultUrl;
            }

            return null;
        }

        private static string BuildUrl(ArtifactId<PackageKey, SemanticVersion> package, bool isTeaser, bool localized)
        {
            if (localized)
            {
                // The key id is lowercased in the path: an id of ABC gives the segment abc,
                // followed by the version text, the language code and the file name.
                return $"{ServerUrl}{package.Key.Id.ToString().ToLower()}/{package.Version}/{Language}/{(isTeaser ? TeaserNotes : ReleaseNotes)}";
            }

            return $"{ServerUrl}{package.Key.Id.ToString().ToLower()}/{package.Version}/{(isTeaser ? TeaserNotes : ReleaseNotes)}";
        }

        private static string BuildUrl(ArtifactId<SetupKey, SetupVersion> id, bool isTeaser, bool localized)
        {
            // Setup versions are written as four dotted parts, with generation taken from the key
            // and patch, hotfix and build taken from the version; generation 3, patch 1, hotfix 0
            // and build 42 give 3.1.0.42.
            var versionString = id.Key.Generation + "." + id.Version.Patch + "." + id.Version.Hotfix + "." + id.Version.Build;
            if (localized)
            {
                // Unlike package URLs, the product segment is inserted as it is, without
                // lowercasing.
                return $"{ServerUrl}{id.Key.Product}/{versionString}/{Language}/{(isTeaser ? TeaserNotes : ReleaseNotes)}";
            }

            return $"{ServerUrl}{id.Key.Product}/{versionString}/{(isTeaser ? TeaserNotes : ReleaseNotes)}";
        }

        private static bool WebsiteExists(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            try
            {
                // A new client with a 500 ms timeout is created and disposed for each probe, and
                // GetResult blocks until the response arrives or the timeout fires.
                using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(500) };
                var get = client.GetAsync(url);
                return get.GetAwaiter().GetResult().IsSuccessStatusCode;
            }
            catch
            {
                // Any exception, such as a timeout, a malformed URL or a network error, counts as
                // the page not existing.
                return false;
            }
        }

        /// <summary>
        /// Read once, when the class is first used, from the UI culture of the thread that triggers
        /// that first use; later culture changes leave the URLs unchanged.
        /// </summary>
        internal static string Language { get; } = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
    }
}
