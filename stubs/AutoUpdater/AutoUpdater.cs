// Plain stand-in for the AutoUpdater.NET library, which no registry here serves. It holds only the
// members MainWindow uses; Start returns without fetching the version file, so no update is ever
// offered.
using System.Drawing;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        public static bool ShowSkipButton { get; set; }

        public static Size UpdateFormSize { get; set; }

        public static void Start(string appCast)
        {
        }
    }
}
