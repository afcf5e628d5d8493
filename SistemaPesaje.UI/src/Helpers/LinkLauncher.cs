/*
 * Opens a URI with the operating system's default handler and ignores null.
 */
using System;
using System.Diagnostics;

namespace SistemaPesaje.UI.Helpers
{
    public static class LinkLauncher
    {
        public static void Open(Uri? uri)
        {
            if (uri is null) return;
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
        }
    }
}
