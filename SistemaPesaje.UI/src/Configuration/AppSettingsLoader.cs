/*
 * Reads the application settings from two JSON files and binds the merged result to AppSettings.
 * The required appsettings.json is read from the executable's folder. An optional
 * appsettings.local.json is then read from a SistemaPesaje folder under the machine-wide common
 * application data folder.
 */
using Microsoft.Extensions.Configuration;
using SistemaPesaje.Application.Configuration;
using System;
using System.IO;

namespace SistemaPesaje.UI.Configuration;

public static class AppSettingsLoader
{
    public static string ProgramDataFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SistemaPesaje");

    public static string ProgramDataLocalJson =>
        Path.Combine(ProgramDataFolder, "appsettings.local.json");

    public static AppSettings Load()
    {
        var config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
            .AddJsonFile(ProgramDataLocalJson, optional: true, reloadOnChange: true)
            .Build();

        return config.Get<AppSettings>()!;
    }
}
