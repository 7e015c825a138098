/*
 * The add-in's front to Updater: at startup it checks in the background, against the manifest that
 * Updater's own setting names (actualizacion.cfg, else the official address), whether a newer
 * release exists and prepares its installer; at shutdown it launches a prepared installer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace Geometry
{
    internal static class UpdateChecker
    {
        private static Version Actual => typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0);

        /// <summary>Starts one background check for the host's year; failures are swallowed.</summary>
        public static void Register(UIControlledApplication app)
        {
            try
            {
                string anio = app.ControlledApplication.VersionNumber;
                string url = Updater.ReadSavedPackagePath(out bool personalizada);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                        await Updater.CheckForUpdateAsync(url, personalizada, anio, Actual, cts.Token).ConfigureAwait(false);
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>Launches the installer prepared by the startup check, if it is still valid.</summary>
        public static void CheckForUpdates()
        {
            try { Updater.InstallPendingPackage(Actual); }
            catch { }
        }
    }
}
