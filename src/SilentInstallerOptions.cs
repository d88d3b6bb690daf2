using Microsoft.Win32;
using Sentry;
using System.Xml.XPath;

namespace ArcInstaller;

/// <summary>
/// The record struct type captures the options of a silent installation
/// </summary>
public record struct SilentInstallerOptions(bool PerformFakeInstall, bool CreateDesktopShortcut, bool LaunchInstalledApplication);
