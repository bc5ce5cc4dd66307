using Newtonsoft.Json;
using NLog;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;

namespace Launcher
{
	public partial class App : Application
	{
		public string LauncherVersion { get; set; }
		public string ApplicationName { get; set; }
		public string ApplicationVersion { get; set; }
		public string ApplicationPath { get; set; }
		public string ExecutableName { get; set; }
		public string AppDataPath { get; set; }
		public string Arguments { get; set; }
		public string WindowName { get; set; }
		public int MaxStartAttempts { get; set; }
		public int MaxReboots { get; set; }
		public int MaxUpdates { get; set; }
		/// <summary>
		/// Backed by appData: reads 0 and ignores writes until ReadAppData has run. The setter does
		/// not write the file; only the Reset and Increment methods do.
		/// </summary>
		public int Reboots
		{
			get
			{
				if (appData == null)
				{
					return 0;
				}
				else
				{
					return appData.RebootCount;
				}
			}
			set
			{
				if (appData != null)
				{
					appData.RebootCount = value;
				}
			}
		}
		public int Updates
		{
			get
			{
				if (appData == null)
				{
					return 0;
				}
				else
				{
					return appData.UpdateCount;
				}
			}
			set
			{
				if (appData != null)
				{
					appData.UpdateCount = value;
				}
			}
		}
		public int CheckInterval { get; set; }
		public int LaunchTimeout { get; set; }
		public int SoftwareId { get; set; }
		public string MacAddress { get; set; }
		public string DownloadsPath { get; set; }

		private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		private CancellationTokenSource cancellationTokenSource;
		/// <summary>
		/// A second launcher finds this named mutex already owned and exits, so only one instance
		/// touches AppData.json.
		/// </summary>
		private Mutex mutex;
		/// <summary>
		/// Set by OnWindowOpened on an automation thread and waited on by Launch; timedOut tells a
		/// matched window apart from a timeout.
		/// </summary>
		AutoResetEvent appLoaded;
		bool timedOut;

		// Keep track of the retry count
		private AppData appData;

		private void Application_Startup(object sender, StartupEventArgs e)
		{
			// Created already owned; if it existed, another launcher holds it, so this one shuts
			// down before reading settings or starting anything.
			mutex = new Mutex(true, "Launcher", out bool createdNew);
			if (!createdNew)
			{
				logger.Error("Another instance is already running, exiting!");
				Shutdown();
				return;
			}
			GC.KeepAlive(mutex);

			cancellationTokenSource = new CancellationTokenSource();

			// LauncherVersion from assembly
			var version = Assembly.GetExecutingAssembly().GetName().Version;
			LauncherVersion = $"Launcher v{version.Major}.{version.Minor}.{version.Build}";

			// load application configuration settings from App.config
			ApplicationName = ConfigurationManager.AppSettings["ApplicationName"];
			ExecutableName = ConfigurationManager.AppSettings["ExecutableName"];
			ApplicationPath = ConfigurationManager.AppSettings["ApplicationPath"];
			WindowName = ConfigurationManager.AppSettings["WindowName"];
			Arguments = ConfigurationManager.AppSettings["Arguments"];
			// int.Parse throws on a missing or non-numeric setting, so a bad App.config ends
			// startup before the window is created.
			MaxStartAttempts = int.Parse(ConfigurationManager.AppSettings["MaxStartAttempts"]);
			MaxReboots = int.Parse(ConfigurationManager.AppSettings["MaxReboots"]);
			MaxUpdates = int.Parse(ConfigurationManager.AppSettings["MaxUpdates"]);
			LaunchTimeout = int.Parse(ConfigurationManager.AppSettings["LaunchTimeout"]);
			CheckInterval = int.Parse(ConfigurationManager.AppSettings["CheckInterval"]);

			// determine path for launcher binaries, used for the AppData file
			string codeBase = AppDomain.CurrentDomain.BaseDirectory;
			// BaseDirectory ends with a separator, so GetDirectoryName returns the launcher folder
			// itself, and "\\AppData.json" is appended to it below.
			AppDataPath = Path.GetDirectoryName(codeBase);

			MacAddress = GetMacAddress();
			SoftwareId = int.Parse(ConfigurationManager.AppSettings["SoftwareId"]);
			DownloadsPath = ConfigurationManager.AppSettings["DownloadsPath"];

			// Must follow AppDataPath; until then Reboots and Updates read 0.
			appData = ReadAppData();

			logger.Info("Launcher startup - configuration");
			logger.Info("ApplicationName : " + ApplicationName);
			logger.Info("Path Executable : " + ApplicationPath + ExecutableName);
			logger.Info("Window Name     : " + WindowName);
			logger.Info("Arguments       : " + Arguments);
			logger.Info($"MaxStartAttempts: {MaxStartAttempts}");
			logger.Info($"MaxReboots      : {MaxReboots}");
			logger.Info($"MaxUpdates      : {MaxUpdates}");
			logger.Info($"Launch Timeout  : {LaunchTimeout}");
			logger.Info($"Check Interval  : {CheckInterval}");
			logger.Info("AppData Path    : " + AppDataPath + "\\AppData.json");
			// Created before MainWindow, whose constructor can start the monitor that waits on it
			// in Launch.
			appLoaded = new AutoResetEvent(false);

			// set a global handler to capture any unhandled exceptions
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

			// show main Window
			MainWindow window = new MainWindow();
			// MainWindow's constructor has already run the update check and started either the
			// download or the monitor.
			window.Show();

			// Fires for every top-level window opened on the desktop; OnWindowOpened filters by
			// title.
			System.Windows.Automation.Automation.AddAutomationEventHandler(System.Windows.Automation.WindowPattern.WindowOpenedEvent, System.Windows.Automation.AutomationElement.RootElement, System.Windows.Automation.TreeScope.Children, OnWindowOpened);

			logger.Info("Launcher startup successful");
		}

		/// <summary>
		/// Launcher keeps track of the number of retry attempts in an AppData.json file.
		/// Launcher is designed to be launched at boot, so other services can boot in.
		/// This AppData.json will not exist when the launcher is first installed.
		/// </summary>
		/// <returns>The latest version of the AppData</returns>
		private AppData ReadAppData()
		{
			// default in case we have an error
			AppData defaultReturn = new AppData { RebootCount = 0, UpdateCount = 0 };

			// Zero counts are returned when the file is missing, unreadable or empty; a missing
			// file is created holding those zeros.
			try
			{
				if (File.Exists(this.AppDataPath + "\\AppData.json"))
				{
					// An empty file deserializes to null, which keeps the zero defaults.
					defaultReturn = JsonConvert.DeserializeObject<AppData>(File.ReadAllText(this.AppDataPath + "\\AppData.json")) ?? defaultReturn;
					logger.Info($"Existing AppData file located and read - RebootCount: {defaultReturn.RebootCount}");
				}
				else
				{
					File.WriteAllText(this.AppDataPath + "\\AppData.json", JsonConvert.SerializeObject(defaultReturn));
					logger.Info("AppData file missing, creating new AppData.json");
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, "An unhandled exception has occurred");
			}

			return defaultReturn;
		}

		/// <summary>
		/// Overwrites the file with the current counts; a failed write is only logged, so memory
		/// can run ahead of the file.
		/// </summary>
		private void WriteAppData()
		{
			try
			{
				string jsonString = JsonConvert.SerializeObject(appData);
				File.WriteAllText(this.AppDataPath + "\\AppData.json", jsonString);
				logger.Info($"Wrote AppData.json RebootCount:{appData.RebootCount}");
			}
			catch (Exception ex)
			{
				logger.Error(ex, "An unhandled exception has occurred");
			}
		}

		public void ResetReboots()
		{
			appData.RebootCount = 0;
			WriteAppData();
		}

		/// <summary>
		/// Written at once so the count survives the reboot or crash that may follow.
		/// </summary>
		public void IncrementReboots()
		{
			appData.RebootCount = appData.RebootCount + 1;
			WriteAppData();
		}

		public void ResetUpdates()
		{
			appData.UpdateCount = 0;
			WriteAppData();
		}

		public void IncrementUpdates()
		{
			appData.UpdateCount = appData.UpdateCount + 1;
			WriteAppData();
		}

		/// <summary>
		/// Event handler for intercepting that the application has actually displayed a window and is ready for the user.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="automationEventArgs"></param>
		private void OnWindowOpened(object sender, System.Windows.Automation.AutomationEventArgs automationEventArgs)
		{
			// Called for any window on the machine, not just the target's; only an exact
			// WindowName match counts.
			try
			{
				var element = sender as System.Windows.Automation.AutomationElement;
				logger.Info("Application " + this.ApplicationName + " window " + this.WindowName + " window detected opening");
				if (element != null)
				{
					if (element.Current.Name == this.WindowName)
					{
						// desired window has been loaded
						this.timedOut = false;
						// timedOut is cleared before the signal, so Launch reads false once its
						// wait returns.
						this.appLoaded.Set();
					}
				}
			}
			catch (System.Windows.Automation.ElementNotAvailableException)
			{
				// Current can throw when the window closed before it was read; such windows are
				// ignored.
				logger.Error("An uhandled exception has occurred");
			}
		}

		/// <summary>
		/// Final catch exception handling.  Primarily used to dump the exception info to the logs and will not actually catch the exception.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Logs only; when IsTerminating is true the process still ends.
			logger.Error((Exception)e.ExceptionObject, "Unhandled Application Exception, Terminating: " + (e.IsTerminating ? "True" : "False"));
		}

		/// <summary>
		/// Return true if the application is running.
		/// </summary>
		/// <returns></returns>
		public bool IsRunning()
		{
			bool result = false;
			try
			{
				// ProcessName has no ".exe", so ApplicationName must match it without one; the
				// comparison ignores case. Any exception yields false.
				result = (Process.GetProcesses().Where(x => x.ProcessName.ToLower() == ApplicationName.ToLower()).ToList().Any());
			}
			catch (Exception ex)
			{
				logger.Error(ex, "An unhandled exception has occurred");
			}
			return result;
		}

		/// <summary>
		/// Launch the desired application.
		/// Will block until the application has detectably loaded.
		/// Returns true if desired application is running.
		/// </summary>
		/// <returns></returns>
		public bool Launch()
		{
			// True only when a window titled WindowName opened during the wait. A timeout, a
			// failed start or any exception gives false, and processes matching ApplicationName
			// are then killed.
			bool result = false;
			// Only OnWindowOpened clears this, so any other wake-up counts as a timeout.
			this.timedOut = true;
			// Drops a signal left from an earlier match so it cannot end this wait early.
			this.appLoaded.Reset();
			try
			{
				var processStartInfo = new ProcessStartInfo
				{
					FileName = this.ExecutableName,
					WorkingDirectory = this.ApplicationPath,
					Arguments = this.Arguments
				};

				Process.Start(processStartInfo);

				// LaunchTimeout is in seconds; zero or less waits without limit, e.g. 30 waits up
				// to 30000 ms.
				if (this.LaunchTimeout < 1)
				{
					// wait indefinitely
					this.appLoaded.WaitOne();
				}
				else
				{
					// wait for timeout
					this.appLoaded.WaitOne(this.LaunchTimeout * 1000);
				}

				// determine why we got here, application loaded, application dead, or timeout
				if (!this.timedOut)
				{
					result = true;
				}
				else
				{
					// we timed out, but is it still running?
					if (IsRunning())
					{
						// still not sure what it is doing, kill the process
						Process.GetProcesses().Where(x => x.ProcessName.ToLower() == ApplicationName.ToLower()).ToList().ForEach(x => x.Kill());
						logger.Error("Running with no main window appearing - kill command sent");
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, "An unhandled exception has occurred");
			}

			return result;
		}

		/// <summary>
		/// Shutdown and restart the computer.
		/// </summary>
		public void Reboot()
		{
			try
			{
				// Note that we are not waiting on the process to complete.
				var processStartInfo = new ProcessStartInfo
				{
					CreateNoWindow = true,
					FileName = "shutdown.exe",
					Arguments = "-r -t 1",
				};

				// Restarts the machine after one second; this call returns without waiting.
				System.Diagnostics.Process.Start(processStartInfo);
			}
			catch (Exception ex)
			{
				logger.Error(ex, "An unhandled exception has occurred");
			}
		}

		/// <summary>
		/// Does not apply the update itself; it writes event 8700 with source "Launcher" to the
		/// event log. Failures are logged and swallowed.
		/// </summary>
		public void TriggerUpdate()
		{
			try
			{
				var eventLog = new EventLog();
				eventLog.Source = "Launcher";
				eventLog.WriteEntry("Update Kiosk", EventLogEntryType.Information, 8700);
			}
			catch (Exception ex)
			{
				logger.Error(ex, "An exception was thrown while attempting to update Kiosk UI");
			}
		}

		/// <summary>
		/// Return the file version number of the application
		/// </summary>
		/// <returns>Application file version number, 0.0.0.0 if not installed, or null on failure</returns>
		public Version GetFileVersionNumber()
		{
			Version result = null;
			try
			{
				if (File.Exists(this.ApplicationPath + "/" + this.ExecutableName))
				{
					result = Assembly.LoadFile(this.ApplicationPath + "/" + this.ExecutableName).GetName().Version;
				}
				else
				{
					result = new Version("0.0.0.0");
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, "An unhandled exception has occorred");
			}

			return result;
		}

		/// <summary>
		/// Return the MAC address of the computer.
		/// </summary>
		/// <returns></returns>
		public string GetMacAddress()
		{
			// default result
			string macAddress = string.Empty;

			// Uses the first Ethernet interface in enumeration order, whether up or not, then
			// falls back to Wi-Fi. An empty string means none was found or an error occurred.
			try
			{
				// find the first ETHERNET type network interface (don't see a lot of valid cases where there is more than one)
				var nic = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet).FirstOrDefault();
				if (nic != null)
				{
					// get the physical address
					System.Net.NetworkInformation.PhysicalAddress macAddr = nic.GetPhysicalAddress();

					// load the physical address
					if (macAddr != null)
					{
						// Hex digits without separators, e.g. 001122AABBCC.
						macAddress = macAddr.ToString();
					}
					else
					{
						logger.Error("Ethernet Network Interface lacks physical address");
					}
				}
				else
				{
					// if there is not an ethernet interface, try to find a wireless interface
					nic = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211).FirstOrDefault();
					if (nic != null)
					{
						// get the physical address
						System.Net.NetworkInformation.PhysicalAddress macAddr = nic.GetPhysicalAddress();

						// load the physical address
						if (macAddr != null)
						{
							macAddress = macAddr.ToString();
						}
						else
						{
							logger.Error("Wireless Network Interface lacks physical address");
						}
					}
					else
					{
						// no ethernet or wireless found
						logger.Error("No Ethernet Network Interfaces found");
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, "GetMacAddress - An unhandled exception has occurred while determining MAC");
			}

			return macAddress;
		}

		/// <summary>
		/// Query for softwareVersion from remote equipment-api
		/// resturns a SoftwareVersionDTO object on success
		/// returns null on failure
		/// </summary>
		/// <param name="applicationVersion"></param>
		public SoftwareVersionDTO CheckSoftwareUpdate(Version applicationVersion)
		{
			// Blocks the caller, here the UI thread from MainWindow's constructor, until the
			// reply. Null on failure or on a non-success status.
			SoftwareVersionDTO result = null;
			try
			{
				// Process-wide setting that also applies to DownloadUpdate's connections.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

				// Changing the DNS check for changed hosts:http://stackoverflow.com/questions/1073910/httpwebrequest-springs-a-dns-timer-and-never-refreshs-the-dns
				ServicePointManager.DnsRefreshTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;

				HttpClientHandler handler = new HttpClientHandler();
				handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
				using (HttpClient httpClient = new HttpClient(handler))
				{
					// set the endpoint
					string host = ConfigurationManager.AppSettings["EquipmentApiUrl"];
					string route = "api/versionstatus";
					// Joined with no separator, so EquipmentApiUrl must end in "/".
					var endpoint = new Uri(host + route);

					// Create request to post to the api.  Include the software type, the mac address, and the current version of the application
					var request = new HttpRequestMessage(HttpMethod.Post, endpoint);

					// Setting the request lease time - http://stackoverflow.com/questions/4501610/connection-reset-by-peer-socket-write-errors-with-persistent-http-connection-i/
					ServicePointManager.FindServicePoint(endpoint).ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
					SoftwareVersionStatusRequestDTO swsr = new SoftwareVersionStatusRequestDTO
					{
						softwareType = this.SoftwareId,
						tag = this.MacAddress,
						version = (applicationVersion == null ? "0.0.0.0" : applicationVersion.ToString())
					};

					// add request content as the softwareVersionStatusRequest JSON
					string json = JsonConvert.SerializeObject(swsr);
					request.Content = new StringContent(json, Encoding.UTF8, "application/json");

					// send request and get back response
					var task = httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
					// Wait wraps failures in AggregateException, which the catch below logs.
					task.Wait();
					var response = task.Result;

					if (response.IsSuccessStatusCode)
					{
						var responseTask = response.Content.ReadAsStringAsync();
						responseTask.Wait();
						var contents = responseTask.Result;

						// deserialize result that is a SoftwareVersionDTO
						if (!string.IsNullOrEmpty(contents))
						{
							result = JsonConvert.DeserializeObject<SoftwareVersionDTO>(contents);
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, "An unhandled exception has occurred");
			}

			return result;
		}

		/// <summary>
		/// Saves to DownloadsPath plus the URL's file name, so DownloadsPath must end with a
		/// separator. A file of that name is overwritten. Errors and the five-minute timeout give
		/// false.
		/// </summary>
		public async Task<bool> DownloadUpdate(string urlLocation, IProgress<float> progress)
		{
			string downloadFile = this.DownloadsPath + Path.GetFileName(urlLocation);
			bool result = false;
			try
			{
				logger.Info($"Incrementing UpdateCount to: {appData.UpdateCount}");
				using (var client = new HttpClient())
				{
					client.Timeout = TimeSpan.FromMinutes(5);

					if (!Directory.Exists(this.DownloadsPath))
					{
						Directory.CreateDirectory(this.DownloadsPath);
					}

					using (var file = new FileStream(downloadFile, FileMode.Create, FileAccess.Write, FileShare.None))
					{
						await client.DownloadAsync(urlLocation, file, cancellationTokenSource.Token, progress);
					}
					// Reached only after the stream is closed, so true means the whole body was
					// written.
					result = true;
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, "An unhandled exception has occurred - failed to download update");
			}
			return result;
		}
	}
}
