namespace org.fentetix.cmcf.aum.bootstrap
{
	using System;
	using System.IO;
	using System.Diagnostics;
	using System.Globalization;
	using System.Threading;
	using System.Windows.Forms;
	using System.Reflection;
	using System.Security.Principal;

	using org.fentetix.cmcf.bdtm;
	using org.fentetix.cmcf.aum.gui;
	using org.fentetix.cmcf.aum.bootstrap.maintenance;
	using org.fentetix.cmcf.aum.bootstrap.cloner;
	using org.fentetix.cmcf.aum.utilities;
	using org.fentetix.cmcf.aum.dm;

	using log4net;

	using AUM = org.fentetix.cmcf.aum.AUM;

	/// <summary>
	/// Main bootstrapping class.  This class attempts to check the server for client software
	/// updates.  If the udpate fails, the client software will be launched anyway (if found
	/// installed locally).
	/// </summary>
	public class BootStrap
	{
		private delegate void CloseDelegate();
		private delegate DialogResult ShowMessageBoxDelegate(IWin32Window window, string message, String caption, MessageBoxButtons buttons, MessageBoxIcon icon);

		private const int BEFORE_APP_START_ON_UPDATE_PAUSE = 1000;
		private const int AFTER_APP_START_ON_UPDATE_PAUSE = 2000;

		private static readonly log4net.ILog myLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		// define our mutal exclusion policy guid for just the bootstrap
		private static readonly Guid myAppStartMutexGuid =
			new Guid(
			new byte[]
				{
					67, 97, 112, 119, 105, 110, 66, 111, 
					111, 116, 115, 116, 114, 97, 112, 0
				});
		
		// two GUIDs for client startup.  The first is the clone bootstrap mutex, 
		// the second is the client mutex
		private static readonly Guid myClientStartBootstrapOwnedMutexGuid =
			new Guid(
			new byte[]
				{
					67, 97, 112, 87, 73, 78, 67, 116, 
					86, 50, 77, 117, 116, 101, 120, 65
				});
		
		private static readonly Guid myClientStartClientOwnedMutexGuid =
			new Guid(
			new byte[]
				{
					67, 97, 112, 87, 73, 78, 67, 116, 
					86, 50, 77, 117, 116, 101, 120, 66
				});
		
		// define our timing constants
		private static readonly TimeSpan SYNC_TIME_BETWEEN_POLLS = TimeSpan.FromMilliseconds(50.0);
		private static readonly TimeSpan MAX_SYNC_WAIT_TIME = TimeSpan.FromSeconds(15.00);

		private static string myBootstrapPath = null;
		private static AUMDownloaderForm myDownloaderForm = null;
		// The single-instance mutex, kept in a field so that it is held as long as the process runs.
		private static Mutex myAppStartMutex = null;

		/// <summary>
		/// Emits the downloader form if needed.  Used only if an update is available.
		/// </summary>
		private static void activateDownloaderForm()
		{
			// The form is created on the calling thread but run on its own thread with
			// Application.Run. Later calls that touch it from Main must go through Invoke.
			myDownloaderForm = new AUMDownloaderForm();

			// create the thread and tell it what to run
			ThreadStart windowThreadStarter = new ThreadStart(runDownloaderForm);
			Thread downloadformThread = new Thread(windowThreadStarter);

			// give the thread a name ("DownloaderForm")
			downloadformThread.Name = "DownloaderForm";
			downloadformThread.Start();

			// Invoke on the form fails until its window exists, so wait for it.
			myDownloaderForm.waitForWindow();
		}

		/// <summary>
		/// Registers the downloader form with the AUM aumManager
		/// </summary>
		/// <param name="aumManager">Reference of the AUMs manager</param>
		private static void registerDownloadFormListener(IAUMInterface aumManager, bool isClone)
		{
			myDownloaderForm.registerManager(aumManager, isClone);
		}


		/// <summary>
		/// Unregisters the downloader form with the AUM aumManager
		/// </summary>
		/// <param name="aumManager">Reference of the AUMs manager</param>
		private static void unregisterDownloadFormListener(IAUMInterface aumManager, bool isClone)
		{
			myDownloaderForm.unregisterManager(aumManager);
		}

		/// <summary>
		/// Deactivates the downloader form.
		/// </summary>
		private static void deactivateDownloaderForm()
		{
			// Callers reach this on every exit path. It can run twice, as after the maintenance
			// form, so a null form is only warned about.
			if(myDownloaderForm != null)
			{
				try
				{
					myLog.Debug("Invoking close call to myDownloaderForm.");
					// Close must run on the form's own thread. Failures are logged, and the field
					// is cleared anyway, so later calls see no form.
					myDownloaderForm.Invoke(new CloseDelegate(myDownloaderForm.Close));
				}
				catch( Exception eDownloaderForm)
				{
					myLog.Error(eDownloaderForm.GetType().Name + ": " + eDownloaderForm.Message, eDownloaderForm);
				}
				myDownloaderForm = null;
			}
			else
			{
				myLog.Warn("Deactivate downloader form called while myDownloaderForm null.");
			}
		}

		/// <summary>
		/// Transfers foreground rights to the current process.  On Windows Server, the process that's in the foreground
		/// by default is determined by something in session 0.  Windows Server is running the share service,
		/// whose process is owned by session 0.  As such, the foreground rule must be transferred to another
		/// process in the same session on Windows Server so the client start isn't on the other session.
		/// </summary>
		private static void transferForeground()
		{
			// Requires myDownloaderForm to be non-null; callers check this first.
			myDownloaderForm.letProcessSetForeground(Process.GetCurrentProcess().Id);
		}

		private static void cursorWait()
		{
			myDownloaderForm.Cursor = Cursors.WaitCursor;
		}


		/// <summary>
		/// Worker method for the downloader form.  This method runs the form on a separate thread.
		/// </summary>
		private static void runDownloaderForm()
		{
			// process any pending operations
			Application.DoEvents(); 

			// display the form
			Application.Run(myDownloaderForm);
		}

		private static string getBootstrapPath()
		{
			// Cached after the first call; the entry assembly's directory does not change during
			// the run.
			if(myBootstrapPath == null)
			{
				myBootstrapPath = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).DirectoryName;
			}
			return myBootstrapPath;
		}

		/// <summary>
		/// Starts up the client software from the location speciied in the configuration file
		/// </summary>
		private static void startClient(string clientAppDirectory, string clientAppExecutable, string aumVersion)
		{
			string bootstrapPath = getBootstrapPath();
			DirectoryInfo di = new DirectoryInfo(bootstrapPath);
			string bootstrapParent = di.Parent.FullName;

			// Relative client paths are resolved against the parent of the bootstrap folder, not
			// against the working directory.
			if( !(System.IO.Path.IsPathRooted(clientAppDirectory)) )
			{
				clientAppDirectory = System.IO.Path.Combine(bootstrapParent, clientAppDirectory);
			}
			if( !(System.IO.Path.IsPathRooted(clientAppExecutable)) )
			{
				clientAppExecutable = System.IO.Path.Combine(bootstrapParent, clientAppExecutable);
			}

			// start the client
			DateTime startPoint = DateTime.Now;
			try
			{
				long bdtmVersion;
				try
				{
					bdtmVersion = BDTMRemotingInterface.getInterface().bdtmBuildDate().Ticks;
				}
				catch(Exception ex)
				{
					myLog.Error("Unable to get bdtm version", ex);
					// A failed lookup still starts the client, with 0 as the bdtm part of the
					// version string.
					bdtmVersion = 0;
				}
				string masterBuildVersion = "bdtm:" + bdtmVersion.ToString() + " aum:" + aumVersion;

				ClientController c = new ClientController(clientAppDirectory, clientAppExecutable, masterBuildVersion);
				c.start(true);
			}
			catch(Exception ex)
			{
				MessageBox.Show("Could not start client application executable at file location \"" + clientAppExecutable + "\": " + ex.Message + System.Environment.NewLine + "Please ensure clientAppExecutable field is set properly in " + Assembly.GetEntryAssembly().Location + ".config.", ex.GetType().Name, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
			}
		}


		/// <summary>
		/// Routes the box through the form's thread when the form is alive so it is owned by that
		/// window. Otherwise it goes to the default desktop. Any error is logged and reported as
		/// Cancel.
		/// </summary>
		private static DialogResult ShowMessageBox(Form form, string message, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			try
			{
				if ((form != null) && (form.IsDisposed==false))
				{
					return (DialogResult)form.Invoke(new ShowMessageBoxDelegate(MessageBox.Show), form, message, caption, buttons, icon);
				}
				else
				{
					return MessageBox.Show(message, caption, buttons, icon, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
				}
			}
			catch (Exception ex)
			{
				myLog.Error(ex.Message, ex);
				return DialogResult.Cancel;
			}
		}

		/// <summary>
		/// Pops up a dialog box displaying a fatal exception message
		/// </summary>
		/// <param name="ex">Occured exception</param>
		private static void reportFatalException(Exception ex, IAUMInterface aumManager)
		{
			string extraText = string.Empty;
			// The mandatory note is added only when a manager is passed in; callers pass null
			// where the status is irrelevant.
			if( (aumManager!=null) && (aumManager.UpdateStatus == AUMUpdateStatus.UPDATE_STATUS_MANDATORY) )
			{
				extraText = "The current update is mandatory.  Client will can not start until update is successfuly downloaded and applied.";
			}
			if( myDownloaderForm != null ) 
			{
				ShowMessageBox(myDownloaderForm,
					ex.Message + System.Environment.NewLine + System.Environment.NewLine + extraText,
					"Application Update Failed",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
				myLog.Debug(ex);
			}
			else
			{
				MessageBox.Show(ex.Message  + System.Environment.NewLine + System.Environment.NewLine + extraText,
					"Application Update Failed",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error,
					MessageBoxDefaultButton.Button1,
					MessageBoxOptions.DefaultDesktopOnly);
				myLog.Debug(ex);
			}
		}

		/// <summary>
		/// Pops up a dialog box displaying a message and an error Title and Message
		/// </summary>
		/// <param name="ex">Occured exception</param>
		/// <param name="errorTitle">String representing a descriptive local name for the error situation</param>
		private static void reportNonFatalException(Exception ex, String errorTitle)
		{
			if( myDownloaderForm != null ) 
			{
				ShowMessageBox(myDownloaderForm,
					ex.Message,
					errorTitle,
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				myLog.Debug(ex);
			}
			else
			{
				MessageBox.Show(ex.Message,
					errorTitle,
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning,
					MessageBoxDefaultButton.Button1,
					MessageBoxOptions.DefaultDesktopOnly);
				myLog.Debug(ex);
			}
		}
		/// <summary>
		/// Utility method for retrieving a boolean value from the framework configuration
		/// </summary>
		/// <param name="configKey">Configuration key to retrieve</param>
		/// <param name="defaultValue">Default value to set</param>
		/// <returns>The parsed value, or the default value if missing or invalid</returns>
		private static bool ParseConfigBool(string configKey, bool defaultValue)
		{
			// Missing keys and values bool.Parse rejects both fall back to defaultValue; only
			// "true" or "false", in any case, are accepted.
			bool returnValue = defaultValue;
			string value = System.Configuration.ConfigurationManager.AppSettings[configKey];
			if( value != null )
			{
				try
				{
					returnValue = bool.Parse(value);
				}
				catch( Exception )
				{
				}
			}
			return returnValue;
		}

		/// <summary>
		/// Shows a message box to user describing the inability for the app to contact the update server for some reason
		/// </summary>
		/// <param name="moreInfo">Brief string to show possible fix or reason</param>
		/// <param name="exception">Exception on connect (can be HTTP response/error)</param>
		private static void ShowServerUnreachableMessage(string moreInfo, Exception exception)
		{
			myLog.Debug("Showing user server unreachable messagebox.");
			UnableToConnectDialog messageBox = new UnableToConnectDialog();
			messageBox.InfoText = "Can not reach update server - if you see this message repeatedly, please contact your agency administrator or the FenteTix Help Desk at 555-010-0100 or 1-800-555-0199.";
			messageBox.MoreInfoText = moreInfo + System.Environment.NewLine + System.Environment.NewLine + exception.ToString();
			// The dialog is owned by the downloader form, which lives on another thread.
			messageBox.ShowDialog(myDownloaderForm);
			myLog.Debug("Returned from messagebox.");
		}

		/// <summary>
		/// Pops up a dialog prompting whether the user would like to retry the situation which triggered the exception
		/// </summary>
		/// <param name="ex">Exception occured</param>
		/// <param name="errorTitle">A description for the error title</param>
		/// <returns>Retry or Cancel</returns>
		private static DialogResult queryRetryableException(Exception ex, String errorTitle)
		{
			DialogResult result;

			// The inner exception's message is appended when present, since wrapped errors often
			// keep the useful detail there.
			if( ex.InnerException != null )
			{
				result = ShowMessageBox(myDownloaderForm,
					ex.Message + System.Environment.NewLine + ex.InnerException.Message,
					errorTitle,
					MessageBoxButtons.RetryCancel,
					MessageBoxIcon.Warning);
			}
			else
			{
				result = ShowMessageBox(myDownloaderForm,
					ex.Message,
					errorTitle,
					MessageBoxButtons.RetryCancel,
					MessageBoxIcon.Warning);
			}
			return result;
		}


		/// <summary>
		/// Pops up a dialog prompting whether the user would like to retry the situation which triggered the exception
		/// combined with an external question
		/// </summary>
		/// <param name="ex">Exception occured</param>
		/// <param name="errorTitle">A description for the error title</param>
		/// <param name="question">A question to ask as well</param>
		/// <returns>OK or Cancel</returns>
		private static DialogResult queryRetryableException(Exception ex, String errorTitle, String question)
		{
			DialogResult result;

			// Same as the two-button variant, but uses OK/Cancel with the question appended, so
			// callers treat any result other than Cancel as a yes.
			if( ex.InnerException != null )
			{
				result = ShowMessageBox(myDownloaderForm,
					ex.Message + System.Environment.NewLine +
					ex.InnerException.Message + System.Environment.NewLine + System.Environment.NewLine +
					question,
					errorTitle,
					MessageBoxButtons.OKCancel,
					MessageBoxIcon.Warning);
			}
			else
			{
				result = ShowMessageBox(myDownloaderForm,
					ex.Message + System.Environment.NewLine + System.Environment.NewLine + question,
					errorTitle,
					MessageBoxButtons.OKCancel,
					MessageBoxIcon.Warning);
			}
			return result;
		}

		/// <summary>
		/// Main entry point of the bootstrap.  This component sees if there is a framework folder in the same
		/// directory, and if so, replaces the bootstrap itself with the files from the self-update folder.  Then
		/// it kicks off the framework executable and quits.
		/// 
		/// After the bootstrap has been updated, it passes control to the normal bootstrap which checks
		/// for client updates.
		/// </summary>
		[STAThread]
		static void Main()
		{
			IAUMInterface aumManager = null;
			try
			{
				System.Threading.Thread.CurrentThread.Name = "Main";

				// Global exclusion
				bool newMutexRequired = false;

				bool isClone = false;
				// A missing or unparsable isClone value leaves the instance treated as the main
				// bootstrap.
				string strIsClone = System.Configuration.ConfigurationManager.AppSettings["isClone"];
				if( strIsClone != null )
				{
					try
					{
						isClone = bool.Parse(strIsClone);
					}
					catch( Exception )
					{
					}
				}

				// Use additional existance mutex
				if( !(isClone) )
				{
					// Only the main, non-clone bootstrap takes the single-instance mutex. A clone
					// runs while the main instance may still hold it, so a clone that checked it
					// would always find it taken and exit.
					myAppStartMutex = new Mutex(true, myAppStartMutexGuid.ToString(), out newMutexRequired);
					// newMutexRequired is false when another process already created the named
					// mutex, so this instance reports the running copy and exits with code 1.
					if( !(newMutexRequired) )
					{
						// bootstrap, being main assembly, is running, so let's popup message and abort
						Module[] mods = System.Reflection.Assembly.GetExecutingAssembly().GetModules(false);
						Module mod = mods[0];
						string alreadyRunningMessage = string.Format(CultureInfo.CurrentCulture, "There is already a copy of the application '{0}' running.  Please allow a moment for the last instance to finish update tasks before starting again.", Path.GetFileName(mod.FullyQualifiedName) );
						MessageBox.Show(alreadyRunningMessage);
						myLog.Warn(alreadyRunningMessage);
						Environment.Exit(1);
					}
				}

				string bootstrapPath = getBootstrapPath();

				// configure logging
				String loggingConfigFile = System.IO.Path.Combine(bootstrapPath, "logging.xml");

				// use log4net's configure and watch functionality to pickup configuration 
				// file changes
				log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(loggingConfigFile));

				// enable visual styles
				Application.EnableVisualStyles();
				Application.DoEvents();
				
				// a few basic configurations before we startup:
				// 1) maintenance mode
				// 2) self-update
				// 3) client update
				//
				// note that if a toggle is needed, simply negate the bool
				string clientAppExecutable = System.Configuration.ConfigurationManager.AppSettings["clientAppExecutable"];
				if( clientAppExecutable == null )
				{
					MessageBox.Show("Client application not set in configuration file " + Assembly.GetEntryAssembly().Location + ".config", "Error Starting Application", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
					Environment.Exit(1);
				}

				string clientAppDirectory = System.Configuration.ConfigurationManager.AppSettings["clientAppDirectory"];
				if( clientAppDirectory == null )
				{
					// With no clientAppDirectory configured, the executable's own folder is used.
					// A relative executable path here resolves against the working directory, not
					// the bootstrap parent.
					clientAppDirectory = new FileInfo(clientAppExecutable).DirectoryName;
				}

				// skipUpdate and skipSelfUpdate default to true, so updates run only when config
				// sets them to false. Missing or unparsable values keep these defaults.
				bool skipUpdate = ParseConfigBool("skipUpdate", true);
				bool skipSelfUpdate = ParseConfigBool("skipSelfUpdate", true);
				bool forceUpdate = ParseConfigBool("forceUpdate", false);

				activateDownloaderForm();
			
				// create a new instance of our AUM (AUMUpdateManager)
				aumManager = new AUM();
			
				registerDownloadFormListener(aumManager, isClone);

				// do a quick maintenance check to see if the site is down
				try
				{
					aumManager.reportGeneralUpdateMessage("Checking for maintenance page...");
					aumManager.checkForMaintenancePage();
				
					// checkForMaintenancePage returning normally means a maintenance notice
					// exists. It is shown and the launcher exits without updating or starting the
					// client. Every exception path instead continues to the update flow.
					MaintenanceForm maintenanceForm = new MaintenanceForm(aumManager.ConfigFile.MaintenancePage);
					maintenanceForm.ShowDialog();
				
					// if we made it here, we want to skip the rest and unload
					unregisterDownloadFormListener(aumManager, isClone);
					deactivateDownloaderForm();
					return;
				}
				catch( UserCancelledUpdateException ucex )
				{
					reportFatalException(ucex, null);
					skipUpdate = true;
				}
				catch( MultiIPUtil.ConnectionTimedOutException cex )
				{
					myLog.Debug("Maintenance page not found.");
					myLog.Debug(cex.GetType().Name + ": " + cex.Message);
					// TimeoutInterval is divided by 1000d to show seconds, for example 30000
					// becomes 30.
					ShowServerUnreachableMessage("Attempt timed out.  Current timeout is set to " + MultiIPUtil.TimeoutInterval / 1000d + " seconds.  If you are on a slow connection or having DNS issues, this value may be too low.  The timeout value can be changed in the AUMConfiguration.conf file.", cex);
					aumManager.reportGeneralUpdateMessage("Unable to contact server... skipping update.");
					skipUpdate = true;
				}
				catch(System.Net.WebException wex)
				{
					// With no response at all the server is treated as unreachable and updates are
					// skipped. Any HTTP response, such as a missing page, just means no
					// maintenance notice and updating continues.
					if( wex.Response == null )
					{
						myLog.Debug("Maintenance page not found.");
						myLog.Debug(wex.GetType().Name + ": " + wex.Message);
						ShowServerUnreachableMessage("No response recieved from web server.  Ensure that your internet connection is enabled.  You can verify the updates server is reachable through your web browser (http://updates.example).", wex);
						aumManager.reportGeneralUpdateMessage("Unable to contact server... skipping update.");
						skipUpdate = true;
					}
					else
					{
						// there was something returned, so just continue onwards ignoring the check for maintenance page
						myLog.Debug("Maintenance page not found.");
						myLog.Debug(wex.GetType().Name + ": " + wex.Message);
					}
				}
				catch( Exception ex )
				{
					// maintenance page not found, log it and skip it
					myLog.Debug("Maintenance page not found.");
					myLog.Debug(ex.GetType().Name + ": " + ex.Message);
					ShowServerUnreachableMessage("Unexpected error on connecting to updates server.  Ensure that your internet connection is enabled and the updates server is reachable.  You can verify the updates server is available through your web browser (http://updates.example).", ex);
					aumManager.reportGeneralUpdateMessage("Unable to contact server... skipping update.");
					skipUpdate = true;
				}

				// The form listener is dropped before self-update and registered again before the
				// client update, so the cloner's progress is not routed through the manager
				// listener.
				unregisterDownloadFormListener(aumManager, isClone);

				string bootstrapExecutableName = Path.GetFileName( Assembly.GetEntryAssembly().Location );
				BootstrapCloner bootstrapCloner = new BootstrapCloner(getBootstrapPath(), bootstrapExecutableName);

				// Bootstrap self-update check (specifics are handled in bootstrap cloner class)
				// Do not update the bootstrap if the clone already exists, the maintainenace mode is on,
				// or if this program execution is the result of the bootstrap self-update
				// or if the appconfig.skipSelfUpdate is on
				if( !(skipUpdate) && (!(isClone)) && (!(skipSelfUpdate)) )
				{
					try
					{
						// if the clone doesn't exist, and we're supposed to do a self-update, go ahead and run the update
						if( !(bootstrapCloner.cloneExists()) )
						{
							bootstrapCloner.updateBootstrap(aumManager, myDownloaderForm);
						}
						else
						{
							myLog.Debug("Found existing cloned bootstrap, not running again.");
						}
					}
					catch( UserCancelledUpdateException ucex )
					{
						reportFatalException(ucex, null);
						skipUpdate = true;
					}
					catch( Exception ex )
					{
						myLog.Debug(ex.GetType().Name + ": " + ex.Message, ex);
						reportNonFatalException(ex, "Bootstrap Self-Update Failed");
					}
				}

				// Now remove any clone that was made during this update process.
				// Only the main bootstrap instance should do the cleanup.
				if( !(isClone) )
				{
					bootstrapCloner.cleanUpClone();
				}

				// update/startup flow control
				bool updateFailed = false;
				bool rebootingNow = false;
				bool clientStartup = true;
				registerDownloadFormListener(aumManager, isClone);
				if( !(skipUpdate) )
				{
					try
					{
						try
						{
							// do initialization functions
							aumManager.initialize();

							if( !(forceUpdate) )
							{
								// start process
								aumManager.reportGeneralUpdateMessage("Checking for client update...");
								aumManager.update();
							}
							else
							{
								// start the process, but force the update
								aumManager.reportGeneralUpdateMessage("Forcing for client update...");
								aumManager.forceUpdate();
							}
						}
						catch( DownloadFailedHashCheckException dfhcex )
						{
							// recoverable during download process

							while( dfhcex != null )
							{
								try
								{
									DialogResult result = queryRetryableException(dfhcex, "Download Corrupt Error", "Requeue file for download?");

									// ShowMessageBox returns Cancel when showing the dialog
									// throws, so a failed dialog rolls the update back instead of
									// retrying forever.
									if( result != DialogResult.Cancel )
									{
										// user wants to retry deployment, reset and retry
										aumManager.resumeUpdate();
									}
									else
									{
										// user cancelled, rollback and bootup with what we have
										aumManager.rollbackUpdate();
										updateFailed = true;
									}

									// clear the nested exception
									dfhcex = null;
								}
								catch( DownloadFailedHashCheckException newDFHCEx)
								{
									dfhcex = newDFHCEx;
								}
							}
						}
						catch( DestinationDriveOutOfSpaceException dfioosex )
						{
							// recoverable during download process
							
							while( dfioosex != null )
							{
								try
								{
									DialogResult result = queryRetryableException(dfioosex, "Disk Space Error");
							
									if( result != DialogResult.Cancel )
									{
										// user wants to retry deployment, reset and retry
										aumManager.resumeUpdate();
									}
									else
									{
										// user cancelled, rollback and bootup with what we have
										aumManager.rollbackUpdate();
										updateFailed = true;
									}

									// clear the nested exception
									dfioosex = null;
								}
								catch( DestinationDriveOutOfSpaceException newDfioosex)
								{
									dfioosex = newDfioosex;
								}
							}
						}
						catch( DeploymentException dex )
						{
							// recoverable during deployment process
							while( dex != null )
							{
								try
								{
									// Exact type matches are used, so a subclass of these
									// deployment exceptions, or a plain DeploymentException, falls
									// through every branch. It is then cleared without resuming or
									// rolling back.
									if( dex.GetType() == typeof(OptionalDeploymentException) )
									{
										// not a problem, let it slide
										aumManager.resumeDeploy();
									}
									else if( dex.GetType() == typeof(WarningDeploymentException) )
									{
										// just report the message, let the user click ok
										reportNonFatalException(dex, "Deployment Warning");
										aumManager.resumeDeploy();
									}
									else if( dex.GetType() == typeof(RetryableDeploymentException) )
									{
										// Cancel rolls the update back and marks it failed; any
										// other answer, including the Cancel returned when the
										// dialog itself throws, is handled per the check below.

										// query user with cancel option
										DialogResult result = queryRetryableException(dex, "Deployment Error");

										// act uppon result
										if( result != DialogResult.Cancel )
										{
											// user wants to retry deployment
											aumManager.resumeDeploy();
										}
										else
										{
											// user cancelled, rollback and bootup with what we have
											aumManager.rollbackUpdate();
											updateFailed = true;
										}
									}
									else if( dex.GetType() == typeof(FatalDeploymentException) )
									{
										// report the fatal exception and shutdown update
										reportFatalException(dex, aumManager);
										aumManager.rollbackUpdate();
										updateFailed = true;
									}

									// clear the nested exception
									dex = null;
								}
								catch( DeploymentException newDex )
								{
									dex = newDex;
								}
							}
						}
					}
					catch( ConfigurationErrorException ccfgex )
					{
						// show message box which says there was a fatal problem and bootup
						// reset deployment and bootup with what we have
						reportFatalException(ccfgex, aumManager);
						aumManager.rollbackUpdate();
						updateFailed = true;
					}
					catch( BDTMUnavailableException bdex )
					{
						reportFatalException(bdex, aumManager);
						aumManager.rollbackUpdate();
						updateFailed = true;
					}
					catch( UserCancelledUpdateException ucex )
					{
						// user cancelled
						reportFatalException(ucex, aumManager);
						aumManager.rollbackUpdate();
						updateFailed = true;
						clientStartup = false;
					}
					catch( RebootingNowException )
					{
						// rebooting right now, machine will be rebooting right away
						rebootingNow = true;
						clientStartup = false;
					}
					catch( Exception ex )
					{
						// show message box which says there was a problem and bootup
						// reset deployment and bootup with what we have
						reportFatalException(ex, aumManager);
						aumManager.rollbackUpdate();
						updateFailed = true;
					}

					// A failed mandatory update is only logged here; the start condition below is
					// what keeps the client from launching.
					if( updateFailed )
					{
						aumManager.reportGeneralUpdateMessage("Update failed.");
						if( (clientStartup) && (aumManager.UpdateStatus == AUMUpdateStatus.UPDATE_STATUS_MANDATORY) )
						{
							myLog.Error("Updater recieved an non-recoverable error during mandatory update.");
						}
					}

					// update the text
					if( aumManager.UpdateStatus == AUMUpdateStatus.UPDATE_STATUS_NO_NEW_UPDATES )
					{
						aumManager.reportGeneralUpdateMessage("Loading...");
					}

					unregisterDownloadFormListener(aumManager, isClone);
				}

				// Once past the update, cancelling can no longer stop anything, so the button is
				// turned off.
				if( myDownloaderForm != null)
				{
					myDownloaderForm.DisableCancelButton();
				}

				// if the update failed, and it was mandatory, do not launch the client
				if( (rebootingNow == false) && ( (updateFailed == false) || (aumManager.UpdateStatus != AUMUpdateStatus.UPDATE_STATUS_MANDATORY) ) )
				{
					// let current application take foreground rights here
					// works around Windows Server process group's foreground question
					try
					{
						// push the download form to the top, then remove it
						if( myDownloaderForm != null )
						{
							transferForeground();
							// The form is raised and held for BEFORE_APP_START_ON_UPDATE_PAUSE (1
							// s) only when an update actually ran, so the user sees the final
							// state before the client appears.
							if( ((aumManager.UpdateStatus != AUMUpdateStatus.UPDATE_STATUS_NO_NEW_UPDATES) && (skipUpdate==false)) )
							{
								myDownloaderForm.OnUpdateSetTopmost();
								Thread.Sleep(BEFORE_APP_START_ON_UPDATE_PAUSE);
							}
						}
						if( myDownloaderForm != null )
						{
							MethodInvoker cDel = new MethodInvoker(cursorWait);
							// The cursor belongs to a form owned by the DownloaderForm thread, so
							// it is changed through Invoke.
							myDownloaderForm.Invoke(cDel);
						}
					}
					catch( Exception ex )
					{
						myLog.Debug("Exception on manipulating download form.", ex);
					}

					// startup client app
					startClient(clientAppDirectory, clientAppExecutable, aumManager.InstalledManifest.Version.ToString());
				
					// give the user a chance to finally see the updated screen
					// (for 2 full seconds)
					DateTime msPoint = DateTime.Now;
					if( !(isClone) )
					{
						try
						{
							// wait for the other instance of the client to startup
							Mutex clientStartFinishedMutex;
							bool newMutex;

							// Polls for the client-owned mutex until another process holds it,
							// which shows the client has started. If this process creates the
							// mutex itself (newMutex true), no one else owns it yet, so it
							// releases and closes it at once; otherwise the client could not take
							// it. It gives up when MAX_SYNC_WAIT_TIME has passed since msPoint (15
							// s at 50 ms per poll, about 300 tries).
							do
							{
								myLog.Debug("Checking for existing client mutex.");

								clientStartFinishedMutex = new Mutex(true, myClientStartClientOwnedMutexGuid.ToString(), out newMutex);

								// When newMutex is false the handle opened here is left open until
								// the process exits; only a handle created by this process is
								// released and closed.
								if( newMutex == true )
								{
									clientStartFinishedMutex.ReleaseMutex();
									clientStartFinishedMutex.Close();
								}

								// sleep for poll time
								Thread.Sleep(SYNC_TIME_BETWEEN_POLLS);
							}
							while( (newMutex == true) && (DateTime.Now < (msPoint + MAX_SYNC_WAIT_TIME)) );

							if( newMutex == true )
							{
								myLog.Debug("Timed out waiting for client mutex to appear.");
							}
							else
							{
								myLog.Debug("Client mutex found.  Finished mutex lock.");
							}
						}
						catch( Exception e )
						{
							myLog.Debug("Error creating client start mutex.", e);
						}
					}
					else
					{
						// just ensure we spend a bit of time here so the download form
						// gets a chance to be visible before it's hidden
						if( ((aumManager.UpdateStatus != AUMUpdateStatus.UPDATE_STATUS_NO_NEW_UPDATES) && (skipUpdate==false)) )
						{
							DateTime newMsPoint = DateTime.Now;
							TimeSpan span = newMsPoint - msPoint;
							// Casting to int is fine here because the elapsed span is far below
							// int range.
							int spanInt = (int)span.TotalMilliseconds;
							if( spanInt < AFTER_APP_START_ON_UPDATE_PAUSE )
							{
								Thread.Sleep(AFTER_APP_START_ON_UPDATE_PAUSE - spanInt);
							}
						}
					}
					deactivateDownloaderForm();
				}
				else
				{
					deactivateDownloaderForm();
				}
			}
			catch(Exception ex)
			{
				// hope this never happens, means something unexpected errored.
				// Report and exit.
				myLog.Error(ex.ToString());
				// Reports with a null manager, so no mandatory note is added even if an update was
				// underway.
				reportFatalException(ex, null);
				deactivateDownloaderForm();
			}

			// finalize
			if( aumManager != null )
			{
				((IDisposable)aumManager).Dispose();
			}
		}
	}
}
