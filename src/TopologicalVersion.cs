/*
 * Holds the build's version numbers as constants, with warning 1591 switched off for this file.
 */
#pragma warning disable 1591

using System.Diagnostics.CodeAnalysis;

namespace DocuSignVaultApp {
    [ExcludeFromCodeCoverage]
    static class TopologicalVersion {
        public const int MAJOR = 3;
        public const int MINOR = 0;
        public const int BUILD = 60;
        public const int PATCH = 0;
        /// <summary>
        /// These strings repeat the numeric fields above, so change them together.
        /// </summary>
        public const string VERSION_STRING = "3.0.60.0";
        public const string SEMVER_STRING = "3.0.60";
        public const string BRANCH = "master";
    }
}
