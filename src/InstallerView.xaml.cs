/*
 * Shows an installer screen with a logo, a status line and a progress bar, built in code, and
 * drives the whole install from it. When the view loads, it checks the OS build, starts a
 * stall-detection timer and runs either the real or the fake install inside a Sentry transaction.
 * Failures go through an error dialog that can retry the install. After a successful install it
 * launches the app package's first entry and creates a desktop shortcut, and in every outcome it
 * finally shuts the application down. All progress reaches the UI through UpdateStatus, which maps
 * download progress onto 0–80 of the bar and install progress onto 80–100. The timer and
 * RequestCancelInstall both read the Status that UpdateStatus stores.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

using System.Collections.Generic;
using Windows.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.System;
using System.Threading;
using Sentry;
using static ArcInstaller.Installer;

namespace ArcInstaller;

public class InstallerView : UserControl
{

    /// <summary>
    /// Filled asynchronously by LoadLogo after construction; the Image shows nothing until then.
    /// </summary>
    private SoftwareBitmapSource LogoImageSource;

    private DownloadProgressBar DownloadProgress;

    private TextBlock StatusUpdateTextBlock;

    /// <summary>
    /// The last status passed to UpdateStatus. The timer and the cancel request branch on it.
    /// </summary>
    private InstallStatus Status { get; set; }

    /// <summary>
    /// Captured in the constructor, so this is the queue of the thread that built the view;
    /// OnUIThread and the synchronization contexts post to it.
    /// </summary>
    private DispatcherQueue queue;

    /// <summary>
    /// The percent seen at the previous timer tick, compared against to detect a stall.
    /// </summary>
    private double lastCheckPercentage;

    public InstallerView()
    {
        LogoImageSource = new SoftwareBitmapSource();
        StatusUpdateTextBlock = new TextBlock
        {
            Margin = new Thickness(0, 24, 0, 12),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        DownloadProgress = new DownloadProgressBar { HorizontalAlignment = HorizontalAlignment.Center };
        Content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Image { Source = LogoImageSource, Width = 128, Height = 128 },
                StatusUpdateTextBlock,
                DownloadProgress,
            },
        };
        queue = DispatcherQueue.GetForCurrentThread();
        // Runs without being awaited, so the constructor returns before the logo appears.
        _ = LoadLogo();
        // Install work starts from Loaded, when the XamlRoot used by the dialogs is available.
        Loaded += InstallerView_Loaded;
    }

    /// <summary>
    /// A SoftwareBitmapSource takes premultiplied BGRA, so the channel's logo is decoded from PNG.
    /// </summary>
    private async Task LoadLogo()
    {
        using var png = new MemoryStream();
        LogoHelper.LogoForChannel(InstallerData.channel).Save(png, System.Drawing.Imaging.ImageFormat.Png);
        // Rewinds the stream after Save so the decoder reads the PNG from its start.
        png.Position = 0;
        var decoder = await BitmapDecoder.CreateAsync(png.AsRandomAccessStream());
        var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        await LogoImageSource.SetBitmapAsync(bitmap);
    }

    /// <summary>
    /// Returns true when closing may proceed. While work is active, the Primary button means keep
    /// installing and returns false. Any other state closes without asking.
    /// </summary>
    internal async Task<bool> RequestCancelInstall()
    {
        switch (Status.State)
        {
            case ProgressState.Downloading:
            case ProgressState.Installing:
            case ProgressState.NotProgressing:
                // show cancel dialog, returns false if user chooses to not cancel
                if (await ContentDialogs.ShowAsync(RequestCancelDialog.Create(XamlRoot)) == ContentDialogResult.Primary)
                    return false;
                Installer.Cancel();
                break;

            case ProgressState.Failed:
                // In the failed state, the open error dialog is closed and the error is sent
                // before closing.
                ContentDialogs.CloseOpenDialog();
                await SentryHelpers.CaptureInstallerError(Status.Exception, false);
                break;
        }
        return true;
    }

    private void StartMonitoringTimer()
    {
        var timer = new DispatcherTimer();
        timer.Interval = TimeSpan.FromSeconds(5);
        // Ticks every 5 s. For example, ticks that see 40 and then 40 again mark the install
        // NotProgressing. The percent is kept, so later ticks repeat this until the percent moves.
        // A percent of 0 never counts as stalled.
        timer.Tick += (sender, args) =>
        {
            if (Status.Percent >= 100)
            {
                timer.Stop();
            }
            else if (Status.Percent > 0 && lastCheckPercentage == Status.Percent)
            {
                UpdateStatus(new InstallStatus
                {
                    Percent = Status.Percent,
                    State = ProgressState.NotProgressing
                });
            }
            else
            {
                lastCheckPercentage = Status.Percent;
            }
        };
        timer.Start();
    }

    private async void InstallerView_Loaded(object sender, RoutedEventArgs e)
    {
        // Started is set before the OS check, so Status has a known state even when the OS is
        // rejected.
        UpdateStatus(InstallStatus.Started);
        if (IsOSSupported())
        {
            StartMonitoringTimer();
            await StartInstall();
        }
        else
        {
            SentrySdk.CaptureMessage("ArcInstaller - Unsupported OS Version", scope =>
            {
                scope.AddBreadcrumb(Environment.OSVersion.ToString());
            });
            await ContentDialogs.ShowAsync(UnsupportedOSDialog.Create(XamlRoot));
            // The application closes once the unsupported-OS dialog is dismissed.
            System.Windows.Application.Current.Shutdown();
        }
    }

    private bool IsOSSupported() => DeviceHelpers.IsCurrentOSAtLeastWindows10Build(Installer.MinWindowsBuildNumber);

    /// <summary>
    /// Text and bar change on the dispatcher queue. Status is assigned right away on the calling
    /// thread, so the previous state is read before that.
    /// </summary>
    private void UpdateStatus(InstallStatus status)
    {
        var newPercentage = status.Percent;
        // Read now because Status is overwritten below, before the queued lambda runs.
        var previousState = Status.State;
        OnUIThread(() =>
        {
            switch (status.State)
            {
                // Returning here skips the bar update. After a stall, the next Downloading update
                // sees a different previous state and shows the opening text again.
                case ProgressState.NotProgressing:
                    SentrySdk.AddBreadcrumb("Install Not Progressing");
                    StatusUpdateTextBlock.Text = "Hmm... progress has stalled. We'll continue once we're connected to the internet!";
                    // The bar stays where it is: its percent is not scaled to a stage here.
                    return;
                case ProgressState.Queued:
                    SentrySdk.AddBreadcrumb("Install Queued");
                    StatusUpdateTextBlock.Text = "Install will begin momentarily";
                    break;
                case ProgressState.PreviouslyTerminated:
                    SentrySdk.AddBreadcrumb("Install previously terminated");
                    StatusUpdateTextBlock.Text = "Picking up where we left off...";
                    break;
                case ProgressState.Complete:
                    StatusUpdateTextBlock.Text = "Time for a new internet!";
                    break;
                case ProgressState.Downloading:
                    // The first Downloading update after any other state shows the opening text,
                    // whatever the percent.
                    if (previousState != ProgressState.Downloading)
                    {
                        StatusUpdateTextBlock.Text = "Alright, here we go!";
                    }
                    else
                    {
                        // The cast truncates the percent, so 74.9 becomes 74 and shows "Loading
                        // key features"; values from 1 to 24 show "Tailoring your experience".
                        StatusUpdateTextBlock.Text = (uint)newPercentage switch
                        {
                            >= 75 => "Fine-tuning for speed",
                            >= 50 => "Loading key features",
                            >= 25 => "Optimizing settings",
                            0 => "Preparing your new browser!",
                            _ => "Tailoring your experience",
                        };
                    }
                    // A download at 50% puts the bar at 40.
                    newPercentage *= 0.8; // Reserving last 20% for final install sync step
                    break;
                case ProgressState.Installing:
                    StatusUpdateTextBlock.Text = (uint)newPercentage switch
                    {
                        < 100 => "Adding final ingredients",
                        _ => "Time for a new internet!"
                    };
                    // An install at 50% puts the bar at 90, and at 100% the bar reaches 100.
                    newPercentage = newPercentage * 0.2 + 80; // Reserving last 20% for final install sync step
                    break;
                default:
                    break;
            }
            DownloadProgress.Value = newPercentage;
        });
        // Status changes on the calling thread straight away, while the text and bar change later
        // on the queue.
        Status = status;
    }

    private async Task<bool> ReportException(Exception ex)
    {
        // Failed is set before the dialog opens, so a close request during the dialog takes the
        // Failed branch.
        UpdateStatus(new InstallStatus { State = ProgressState.Failed, Exception = ex });
        var result = await ContentDialogs.ShowAsync(ReportExceptionDialog.Create(XamlRoot, ex));
        // Primary asks for a retry; Secondary shows a thank-you dialog first. Every non-retry path
        // reports the error before returning false.
        if (result == ContentDialogResult.Primary)
            return true; // try again

        if (result == ContentDialogResult.Secondary)
        {
            await ContentDialogs.ShowAsync(SimpleCloseDialog.Create(
                XamlRoot,
                "Thank you for your feedback",
                new TextBlock
                {
                    Text = "We appreciate you reporting this problem. We will be working on a fix.",
                    TextWrapping = TextWrapping.Wrap,
                })
            );
        }

        await SentryHelpers.CaptureInstallerError(ex);
        return false; // do not try again
    }

    /// <summary>
    /// Posts at high priority and returns without waiting for the action to run.
    /// </summary>
    private void OnUIThread(DispatcherQueueHandler action) => queue.TryEnqueue(DispatcherQueuePriority.High, action);

    async Task<bool> DoFakeInstall()
    {
        // Lets awaits in this method resume on the view's dispatcher queue.
        SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(queue));
        return await Task.Run(() =>
        {
            // The percent rises by 10 each second, from 10 to 100. Values above DownloadThreshold
            // are reported as Installing, so the last update is Installing at 100, which also
            // stops the timer.
            for (uint i = 0; i < 100;)
            {
                Thread.Sleep(1000);
                i += 10;
                UpdateStatus(new InstallStatus { Percent = i, State = i > DownloadThreshold ? ProgressState.Installing : ProgressState.Downloading });
            }
            Thread.Sleep(1000000);  // about 16 minutes
            return true;
        });
    }

    async Task<bool> DoInstall()
    {
        SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(queue));
        while (true)
        {
            try
            {
                // Downloads and deserializes the app installer description from the built URL,
                // then installs it, routing every progress report through UpdateStatus.
                var success = await Installer.InstallArc(await ArcInstaller.AppInstaller.Downloader.DownloadAndDeserialize(Installer.BuildAppInstallerUrl()), (InstallStatus progress) => UpdateStatus(progress));
                if (success)
                    UpdateStatus(InstallStatus.Complete);

                return success;
            }
            catch (Exception ex)
            {
                // Errors from either the download or the install land here; the loop repeats only
                // when the user asks for a retry.
                if (!await ReportException(ex))
                    break;

                SentrySdk.AddBreadcrumb("Retrying install", data: new Dictionary<string, string> { { "exception", ex.Message } });
            }
        }
        return false;
    }

    async Task<bool> StartInstallOrFake()
    {
        var transaction = SentrySdk.StartTransaction("ArcInstall", "Install");
        var arcPackage = Installer.GetArcPackage();
        // An installed package turns this into an update. If that package is running, the user is
        // told and false is returned, so StartInstall just shuts down.
        if (arcPackage is not null)
        {
            // Arc is already installed
            if (Installer.IsArcRunning(arcPackage))
            {
                await ContentDialogs.ShowAsync(ArcInUseDialog.Create(XamlRoot));
                transaction.Finish();
                return false;
            }
            transaction.SetTag("IsArcAlreadyInstalled", "true");
            transaction.AddBreadcrumb("Arc already installed, initiating update");
            OnUIThread(() =>
            {
                StatusUpdateTextBlock.Text = "Arc is installed, initiating update...";
            });
        }
        // The fake install runs only when the variable is exactly "true".
        var success = Environment.GetEnvironmentVariable("DO_FAKE_ARC_INSTALL") == "true" ? await DoFakeInstall() : await DoInstall();
        transaction.Finish();
        return success;
    }

    private async Task StartInstall()
    {
        SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(queue));
        var success = await StartInstallOrFake();
        if (success)
        {
            SentrySdk.CaptureMessage("Arc successfully installed", SentryLevel.Info);
            // relaunch arc and close
            var package = Installer.GetArcPackage();

            // The first app list entry is launched. The shortcut is created even when the launch
            // reports failure.
            var entry = package.GetAppListEntries().FirstOrDefault();
            if (entry is not null)
            {
                var successfulLaunch = await entry.LaunchAsync();
                if (!successfulLaunch)
                {
                    SentrySdk.AddBreadcrumb("Arc did not launch");
                }
                DesktopShortcut.Create(package);
            }
            else
            {
                SentrySdk.CaptureMessage("Arc installed but couldn't find package", SentryLevel.Warning);
            }
        }
        // Reached after both success and failure, so the application always closes when the
        // install ends.
        System.Windows.Application.Current.Shutdown();
    }
}
