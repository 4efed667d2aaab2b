using System;
using System.IO;

namespace Horizon.Recording.Common.Bootstrap;

/// <summary>
/// Where the installer and the server keep their machine secrets (bootstrap.dat, keys.dat).
/// </summary>
public static class BootstrapCredentialPaths
{
    /// <summary>
    /// The product data directory. On Windows it is under the machine-wide application data
    /// folder; elsewhere, under the program's own folder. Settable so that a host or a test can
    /// put it somewhere else.
    /// </summary>
    public static string ProductDataDirectoryPath { get; set; } = OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HorizonRecording")
        : Path.Combine(AppContext.BaseDirectory, "ProductData");

    public static string BootstrapFilePath => Path.Combine(ProductDataDirectoryPath, "bootstrap.dat");
}
