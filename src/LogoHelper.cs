using System.Drawing;

namespace ArcInstaller
{
    /// <summary>
    /// The art of each release channel; any channel other than prod and canary uses the dev art.
    /// </summary>
    internal static class LogoHelper
    {
        internal static Icon IconForChannel(string channel) => channel switch
        {
            "prod" => Resources.TaskSwitcher_Prod,
            "canary" => Resources.TaskSwitcher_Canary,
            _ => Resources.TaskSwitcher_Dev,
        };

        internal static Bitmap LogoForChannel(string channel) => channel switch
        {
            "prod" => Resources.arc_logo_prod,
            "canary" => Resources.arc_logo_canary,
            _ => Resources.arc_logo_dev,
        };
    }
}
