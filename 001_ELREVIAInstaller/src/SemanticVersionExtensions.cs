/*
 * Decides whether an installed version matches a shorter version pattern by comparing their
 * dot-separated parts in order.
 */
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer
{
    public static class SemanticVersionExtensions
    {
        /// <summary>
        /// Checks if a version is valid for an installed version.<br/>
        /// An installed version is therefore true if, for example, version 3.5.18.10 contains the pattern 3.5.18.
        /// <param name="version"></param> actual version
        /// <param name="compareVersion"></param> version to compare with
        /// <returns></returns>
        /// </summary>
        public static bool CompareVersionSeparately(this SemanticVersion version, SemanticVersion compareVersion)
        {
            string[] elementsVersion= version.ToString().Split(".");
            string[] elementsCompareVersion = compareVersion.ToString().Split(".");
            bool result = false;
            // The pattern cannot have more parts than the version. For example, "3.5" against
            // "3.5.18" fails here.
            if (elementsVersion.Length < elementsCompareVersion.Length)
            {
                return false;
            }


            for (int i = 0; i < elementsVersion.Length; i++)
            {
                var element = elementsVersion[i];
                // A version part shorter than its pattern part fails at once. A longer one fails
                // in the inner loop, where the pattern part runs out of characters. So each
                // compared part must match character for character: "18" against "180" fails.
                if (elementsCompareVersion.Length >= i + 1 && element.Length < elementsCompareVersion[i].Length)
                {
                    return false;
                }
                for (int j = 0; j < element.Length; j++)
                {
                    if (elementsCompareVersion.Length >= i + 1)
                    {
                        if (elementsCompareVersion[i].Length >= j + 1)
                        {
                            if (element[j].Equals(elementsCompareVersion[i][j]))
                            {
                                result = true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            // Stays false if no character was ever compared.
            return result;
        }

    }
}
