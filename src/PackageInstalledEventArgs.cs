using System;

namespace Yak
{
    /// <summary>
    /// Event arguments for the event <see cref="YakClient.PackageInstalled"/>.
    /// </summary>
    public class PackageInstalledEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the name of the install package.
        /// </summary>
        /// <value>The name of the install package.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the installed version.
        /// </summary>
        /// <value>The installed version.</value>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the installation path of the package.
        /// </summary>
        /// <value>The installation path.</value>
        public string Path { get; set; }

        /// <summary>
        /// Returns <c>true</c> if a version of this package has already been installed.
        /// </summary>
        public bool IsUpdate { get; set; }
    }
}
