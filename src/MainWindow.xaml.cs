using NLog;
using System;
using System.Dynamic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Launcher
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>

	public partial class MainWindow : Window
	{
		App app;
		Logger logger = LogManager.GetCurrentClassLogger();
		string applicationName;
		Version applicationVersion;
		SoftwareVersionDTO softwareVersion;
		static CancellationTokenSource cts;
		static System.Threading.Tasks.TaskScheduler scheduler;
		int startAttempts = 0;
		int maxReboots = 0;
		int reboots = 0;
		int maxStartAttempts = 4;
		int checkInterval = 60;

		/// <summary>
		/// Runs on the UI thread and blocks there for the version check. It starts either the
		/// download or the monitor, never both.
		/// </summary>
		public MainWindow()
		{
			InitializeComponent();
			app = (App)App.Current;
			cts = new CancellationTokenSource();
			scheduler = System.Threading.Tasks.TaskScheduler.Default;

			applicationName = app.ApplicationName;
			checkInterval = app.CheckInterval;
			maxStartAttempts = app.MaxStartAttempts;
			maxReboots = app.MaxReboots;
			reboots = app.Reboots;

			txtLauncherVersion.Text = app.LauncherVersion;

			applicationVersion = app.GetFileVersionNumber();

			softwareVersion = app.CheckSoftwareUpdate(applicationVersion);

			// Is there softwareVersion?  And is the appVersion < softwareVersion?
			if (softwareVersion != null && applicationVersion < new Version(softwareVersion.version))
			{
				// Updates counts attempts, not successes. It is reset only when no newer version
				// is found or the app is missing.
				if(app.MaxUpdates > app.Updates)
				{
					// we can try to update one more time
					
					logger.Info("Updates available v." + softwareVersion.version + ", attempting download");
					var progress = new Progress<float>();
					progress.ProgressChanged += Progress_ProgressChanged;
					// Increment the retry counter BEFORE the error can kill the process
					app.IncrementUpdates();
					// The continuation runs on a pool thread, so all UI changes from RunDownload
					// go through the dispatcher.
					app.DownloadUpdate(softwareVersion.downloadUrl, progress).ContinueWith(x => RunDownload(x));
				}
				else
				{
					// we have tried to update too many times, start normally even though there is an update
					logger.Error("MaxUpdates threshold reached - bypassing update - starting normally");
					Task.Factory.StartNew(() => RunMonitor(), cts.Token, TaskCreationOptions.LongRunning, scheduler);
				}
			}
			else
			{
				logger.Info($"No updates available, resetting update count and starting monitor");
				app.ResetUpdates();
				Task.Factory.StartNew(() => RunMonitor(), cts.Token, TaskCreationOptions.LongRunning, scheduler);
			}
		}

		private void Progress_ProgressChanged(object sender, float progress)
		{
			SetStatusText("Downloading " + softwareVersion.name + " v." + softwareVersion.version + " " + progress.ToString("P"));
		}

		/// <summary>
		/// Trigger the update when the download succeeded, otherwise start the monitoring task.
		/// </summary>
		/// <param name="downloadTask"></param>
		private void RunDownload(Task<bool> downloadTask)
		{
			// DownloadUpdate catches its own errors, so Result is false rather than throwing.
			if (downloadTask.Result)
			{
				SetStatusText("Download " + softwareVersion.name + " v." + softwareVersion.version + " complete 100%");

				logger.Info("Download successful, Triggering Update");
				// No monitor is started after a successful download.
				app.TriggerUpdate();
			}
			else
			{
				// the download failed, can't do much now
				// don't increment retry counts
				Task.Factory.StartNew(() => RunMonitor(), cts.Token, TaskCreationOptions.LongRunning, scheduler);
			}
		}

		/// <summary>
		/// Start the monitoring task that will launch and monitor the desired application if it is running or not.
		/// </summary>
		private void RunMonitor()
		{
			while (!cts.IsCancellationRequested)
			{
				bool appRunning = app.IsRunning();
				// The launcher hides while the app runs and shows while it does not.
				ToggleLauncherWindow(appRunning);

				if (!appRunning)
				{
					StartUp();
				}

				// Waits checkInterval seconds between checks; cancelling cts ends both the wait
				// and the loop.
				cts.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(this.checkInterval));
			}
		}

		/// <summary>
		/// Show or Hide the launcher window depending on the hide parameter.
		/// </summary>
		/// <param name="hide"></param>
		private void ToggleLauncherWindow(bool hide)
		{
			Application.Current.Dispatcher.Invoke(() =>
			{
				if (hide)
				{
					this.Hide();
				}
				else
				{
					this.Show();
				}
			});
		}

		/// <summary>
		/// Set the status.
		/// </summary>
		/// <param name="text"></param>
		private void SetStatusText(string text)
		{
			Application.Current.Dispatcher.Invoke(() =>
			{
				txtStatusMessage.Text = text;
			});
		}

		private void StartUp()
		{
			// Can't find the app, have likely rolled back too far
			if (this.applicationVersion == new Version("0.0.0.0"))
			{
				SetStatusText("Application " + this.applicationName + " not installed, update failed, restart to retry");
				// Reset the update counter
				app.ResetUpdates();
				cts.Cancel();
			}
			else if (startAttempts < maxStartAttempts)
			{
				startAttempts++;

				SetStatusText($"Launching {applicationName} version {applicationVersion} attempt {startAttempts} of {maxStartAttempts}");
				if (app.Launch())
				{
					SetStatusText($"{applicationName} v.{applicationVersion} Launched Successfully");
				}
				else
				{
					SetStatusText($"{applicationName} v.{applicationVersion} Launch Failed");
				}
			}
			// Try restarting the machine x number of times before reseting everything
			else if (maxReboots != 0 && maxReboots > reboots)
			{
				SetStatusText($"Unable to launch {applicationName} after {startAttempts} attempts, stopping process.  Rebooting . . .");
				app.IncrementReboots();
				app.Reboot();
			}
			else
			{
				// reboots += 1 only changes the number shown; the stored count is reset below.
				SetStatusText($"Unable to launch {applicationName} after {startAttempts} attempts, stopping process.  {Environment.NewLine}Boot attempt #{reboots += 1}. {Environment.NewLine}Please contact support.");

				// reset the reboot counter
				app.ResetReboots();

				// Canceling the token will stop the running loop
				cts.Cancel();
			}
		}
	}
}
