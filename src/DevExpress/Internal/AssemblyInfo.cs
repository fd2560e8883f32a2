using System;

namespace DevExpress.Internal {
    static class AssemblyInfo {
        public const String MajorVersion = "23.2";
        public const String MinorVersion = ".6";
        public const String VersionShort = MajorVersion;
        public const String VersionWithoutBuildNumber = MajorVersion + MinorVersion;
        public const String Version = VersionWithoutBuildNumber + ".0";
        public const String FileVersion = Version;
        public const String VSuffixWithoutSeparator = "v" + VersionShort;

        public const String InstallationRegistryKeyBase = @"SOFTWARE\DevExpress\DevExtreme\";
        /// <summary>
        /// Example: SOFTWARE\DevExpress\DevExtreme\v23.2.
        /// </summary>
        public const String InstallationRegistryKey = InstallationRegistryKeyBase + VSuffixWithoutSeparator;
        public const String InstallationRegistryRootPathValueName = "RootDirectory";

        public const String NotificationsRegistryKey = @"SOFTWARE\DevExpress\Notifications";
        public const String NotificationsRegistryDisableValueName = "DisableNotifications";

        public const String Company = "Northwind Components Ltd.";
        public const String Copyright = "Copyright (c) 2000-2024 Northwind Components Ltd.";
        public const String Trademark = "ALL RIGHTS RESERVED";
        public const String NeutralResourceLanguage = "en-US";
    }
}
