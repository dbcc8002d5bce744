/*
 * Drives one run of the TDA updater. Start chooses uninstall, update or registration from Options,
 * and both the update and the registration paths go through UpdateTDA. UpdateTDA fetches the
 * software assignments for a version and release key and reports any version migration. It then
 * starts the .NET, WebView2 and dependency checks on background tasks while it installs the
 * modules. Each step shown to the user takes an id from _addItem and later hands that id, a
 * success flag and a message to _completeItem. The background tasks coordinate only through static
 * boolean flags, which SwUpdating and the module loop poll every 500 ms, and installer progress
 * reaches the constructor's position callback through the static ProgressChanged handler.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using TDA.Update.Shared;
using System.Xml.Serialization;
using PrileRex.TDA.Update.Business;
using PrileRex.TDA.Update.Common;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using PrileRex.TDA.Management.Data;
using System.Net.Http;
using System.Net.Http.Json;
using System.ServiceProcess;
using System.Threading;
using TDA.Common;
using PrileRex.TDA.Update.PortalRegistrationV1;
using PrileRex.TDA.Registration;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Polly;
using System.Windows.Forms;

namespace PrileRex.TDA.Update
{
    /// <summary>
    /// Instance fields carry the options and the UI delegates, while the update flags and the
    /// progress callback are static. Every Worker in the process therefore shares them.
    /// </summary>
    class Worker
    {
        private readonly Options _options;

        /// <summary>
        /// Returns the id of a new progress entry. It is null when the single-argument constructor
        /// is used; every ?.Invoke is then skipped and every id is null.
        /// </summary>
        private readonly AddActionItemDelegate _addItem;

        /// <summary>
        /// Called with a step's id, whether the step succeeded, and the message to show for it.
        /// </summary>
        private readonly CompleteActionItemDelegate _completeItem;

        /// <summary>
        /// Static so that the static ProgressChanged can reach it; each call to the full
        /// constructor replaces it for all instances.
        /// </summary>
        private static Action<int> _setTaskProcessPosition = null;

        private readonly Action _stepTaskProcess;

        /// <summary>
        /// UTF-8 bytes of the server blob returned for a portal registration code. It stays null
        /// when no code is given, and it is both sent to VerifyRegistration and saved with the
        /// registration data.
        /// </summary>
        private byte[] _portalRegistrationData;

        /// <summary>
        /// Folder of the entry assembly, resolved once per process; the core module's command line
        /// is resolved against it.
        /// </summary>
        private static readonly string _currentDirectory = new FileInfo(Assembly.GetEntryAssembly().Location).Directory.FullName;

        /// <summary>
        /// Registry subkey whose "Registration" child receives the encrypted registration token.
        /// </summary>
        private const string _settingKey = "SOFTWARE\\PrileRex\\TDA";

        private LogManager logMgr = new LogManager();

        private CommonOpsManager commonOps = new CommonOpsManager();

        /// <summary>
        /// Shared status flags written by the background tasks and polled by SwUpdating and Start.
        /// They are plain static properties with no locking.
        /// </summary>
        public static bool CoreUpdateNeeded { get; set; }
        public static bool CoreUpdateSuccessful { get; set; }
        public static bool ModulesUpdateComplete { get; set; }
        public static bool ModulesUpdateSuccessful { get; set; }
        public static bool DotNetUpdateNeeded { get; set; }
        public static bool DotNetUpdateComplete { get; set; }

        public static bool WebViewUpdatedNeeded { get; set; }
        public static bool WebViewUpdateComplete { get; set; }

        /// <summary>
        /// Returns without doing anything when updateVersion is null. Every exception inside is
        /// caught and logged, which leaves the success flags false and ModulesUpdateComplete true,
        /// so this method does not throw to Start.
        /// </summary>
        public async Task UpdateTDA(Version updateVersion, Guid releaseKey)
        {
            string registrySwaVersion;
            try
            {
                // Read before anything is installed, so migration reporting compares against the
                // version currently recorded on the machine.
                registrySwaVersion = commonOps.ReadFromRegistry(RootRegistryPathEnum.HKEY_LOCAL_MACHINE, TDAUpdateConfig.TDARegPath, "TDAVersion");
                if (updateVersion != null && !string.IsNullOrWhiteSpace(updateVersion.ToString()))
                {
                    int? id;

                    logMgr.Info($"SW assignments call start time: {DateTime.UtcNow}");

                    // A null result means the assignments could not be retrieved and is handled by
                    // the else branch below.
                    ApiSwAssignments swAssignments = await new SwProcessingManager().GetSwAssignments(updateVersion.ToString(), releaseKey);

                    logMgr.Info($"SW assignments call end time: {DateTime.UtcNow}");

                    if (swAssignments != null)
                    {
                        // Awaited first, so the migration is reported before any install starts.
                        // Unwrap makes the await last until the async work inside finishes, not
                        // just until StartNew hands back its inner task.
                        await Task.Factory.StartNew(() => ProcessUpgradeReporting(registrySwaVersion, updateVersion)).Unwrap();

                        // Sets CoreUpdateNeeded before SwUpdating reads it.
                        DoesCoreModuleNeedUpdate(swAssignments);

                        int? idDotNet = _addItem?.Invoke("Verify install/version of .NET");
                        logMgr.Debug($"Invoke ID (.NET Runtime): {idDotNet}");
                        // Not awaited: .NET, WebView2, dependency and module work run in parallel,
                        // and SwUpdating is what later waits for them by polling the static flags.
                        Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                VerifyDotNetInstalled(swAssignments, idDotNet);
                            }
                            catch (Exception e)
                            {
                                //Exceptions should already have been caught and reported, but just to be extra safe . . .
                                _completeItem?.Invoke(idDotNet, false, e.Message);
                            }
                        });

                        int? idWebview2 = _addItem?.Invoke("Verify install/version of WebView2");
                        logMgr.Debug($"Invoke ID (WebView2): {idWebview2}");
                        Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                VerifyWebViewInstalled(swAssignments, idWebview2);
                            }
                            catch (Exception e)
                            {
                                //Exceptions should already have been caught and reported, but just to be extra safe . . .
                                _completeItem?.Invoke(idWebview2, false, e.Message);
                            }
                        });

                        //If there are conditional external dependencies the Updater doesn't know about, it will go find and download them.
                        //It could take a bit, it'll provide progress reporting if any files need to be downloaded.
                        int? idDependencies = _addItem?.Invoke("Verify presence of Module dependencies");
                        logMgr.Debug($"Invoke ID (Module dependencies): {idDependencies.GetValueOrDefault()}");
                        Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                GetPackageDependencies(swAssignments, idDependencies);
                            }
                            catch (Exception e)
                            {
                                //Exceptions should already have been caught and reported, but just to be extra safe . . .
                                _completeItem?.Invoke(idDependencies, false, e.Message);
                            }
                        });

                        // Update and install all the modules, including Core
                        await Task.Factory.StartNew(() => ProcessPackageModules(swAssignments)).Unwrap();

                        // Written only once the modules are installed, so the registry never names
                        // a version that is not installed.
                        id = _addItem?.Invoke("Updating version in Registry");
                        logMgr.Debug($"Invoke ID (Registry): {id}");
                        try
                        {
                            // Throwing here lands in the catch below, which reports the registry
                            // step as failed and returns, so cache cleanup does not run after a
                            // failed module.
                            if (!ModulesUpdateSuccessful)
                            {
                                throw new Exception("A module update failed; the TDA Package version was not changed.");
                            }

                            new CommonOpsManager().WriteTDAVersionToRegistry(swAssignments.PackageVersion);

                            logMgr.Info($"TDA Package version written to Registry: {swAssignments.PackageVersion}");

                            _completeItem?.Invoke(id, true, "Success");
                        }
                        catch (Exception ex)
                        {
                            _completeItem?.Invoke(id, false, ex.Message);
                            return;
                        }

                        // Reached only after a successful registry write. A cleanup failure is
                        // reported but not rethrown.
                        id = _addItem?.Invoke("Remove old cache folders");
                        logMgr.Debug($"Invoke ID (old cache folders): {id.GetValueOrDefault()}");
                        try
                        {
                            new CommonOpsManager().CleanCacheItems();

                            _completeItem?.Invoke(id, true, "Success");
                        }
                        catch (Exception ex)
                        {
                            _completeItem?.Invoke(id, false, ex.Message);
                        }

                    }
                    else
                    {
                        // Every completion flag is set so that all of SwUpdating's loops exit at
                        // once. The throw below then lands in the outer catch, which logs it.
                        CoreUpdateNeeded = true;
                        ModulesUpdateComplete = true;
                        DotNetUpdateNeeded = true;
                        DotNetUpdateComplete = true;
                        WebViewUpdatedNeeded = true;
                        WebViewUpdateComplete = true;
                        CoreUpdateSuccessful = false;
                        ModulesUpdateSuccessful = false;

                        id = _addItem?.Invoke("TDA Update process");
                        logMgr.Debug($"TDA Update process: {id}");

                        _completeItem?.Invoke(id, false, "Unable to retrieve the SW Assignment.");

                        throw new Exception("Unable to retrieve the SW Assignment.");
                    }
                }
            }
            catch (Exception exception)
            {
                logMgr.Error(exception.ToString());
                CoreUpdateSuccessful = false;
                ModulesUpdateSuccessful = false;
                // Releases SwUpdating when the module work threw or never started.
                ModulesUpdateComplete = true;
            }
        }

        private async Task ProcessUpgradeReporting(string registrySwaVersion, Version expectedPackageVersion)
        {
            if (!string.IsNullOrWhiteSpace(registrySwaVersion))
            {
                if (registrySwaVersion != expectedPackageVersion.ToString())
                {
                    logMgr.Info($"TDA versions differ (registry value: {registrySwaVersion}, requested: {expectedPackageVersion}).  Migrating . . .");
                    await ReportMigration(registrySwaVersion, expectedPackageVersion.ToString());
                }
                else
                {
                    logMgr.Info($"TDA versions (registry value: {registrySwaVersion}, requested: {expectedPackageVersion}) match.");
                }
            }
            else
            {
                logMgr.Info("The TDA Version in the Registry is either null or a whitespace.");
            }
        }

        /// <summary>
        /// Sets CoreUpdateNeeded only when a core module is assigned; otherwise the flag keeps its
        /// earlier value. A null Modules list throws here, and UpdateTDA's catch handles it.
        /// </summary>
        private void DoesCoreModuleNeedUpdate(ApiSwAssignments swAssignments)
        {
            ModuleManager moduleMgr = new ModuleManager();
            CommonOpsManager opsMgr = new CommonOpsManager();

            ModuleAssignment coreModule = swAssignments.Modules.Find(x => x.ModExternalId == new Guid(TDAUpdateConfig.CoreExternalId));
            if (coreModule != null)
            {
                var processPath = opsMgr.TrimPaths(coreModule.ModCommandLine);

                // If the trimmed command line is a rooted path, Path.Combine returns it unchanged;
                // otherwise it resolves under the updater's folder.
                string appFolder = Path.Combine(_currentDirectory, processPath);

                if (!string.IsNullOrWhiteSpace(appFolder))
                {
                    if (opsMgr.FileExists(appFolder))
                    {
                        // Core counts as needing an update when either the app itself or one of
                        // its dependencies does.
                        CoreUpdateNeeded = (moduleMgr.DoesAppNeedUpdating(coreModule)
                            || moduleMgr.DoesAppDependencyNeedUpdating(coreModule));
                    }
                    else
                    {
                        //If the core assignment is present but core is missing for some reason, we need to download it.
                        CoreUpdateNeeded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on its own task. Exceptions pass to the caller's catch after finally has
        /// unsubscribed the handler and set the flag.
        /// </summary>
        private void VerifyDotNetInstalled(ApiSwAssignments swAssignments, int? id)
        {
            // Each concurrent subscription adds another copy of the same static handler. While
            // several installers run, each progress event therefore calls ProgressChanged once per
            // active subscription, and each -= removes one copy.
            ApplicationInstallManager.ProgressChanged += ProgressChanged;

            try
            {
                new DotNetManager().ProcessDotNet(swAssignments);

                _completeItem?.Invoke(id, true, "Success");
            }
            finally
            {
                ApplicationInstallManager.ProgressChanged -= ProgressChanged;

                // Set whether or not the install threw; the caller's catch reports a failure.
                DotNetUpdateComplete = true;
            }
        }

        /// <summary>
        /// Same shape as VerifyDotNetInstalled, but for WebView2, and it sets
        /// WebViewUpdateComplete.
        /// </summary>
        private void VerifyWebViewInstalled(ApiSwAssignments swAssignments, int? id)
        {
            ApplicationInstallManager.ProgressChanged += ProgressChanged;

            try
            {
                new WebViewManager().ProcessWebView(swAssignments);

                _completeItem?.Invoke(id, true, "Success");
            }
            finally
            {
                ApplicationInstallManager.ProgressChanged -= ProgressChanged;

                // Set whether or not the install threw; the caller's catch reports a failure.
                WebViewUpdateComplete = true;
            }
        }

        /// <summary>
        /// Module installs cannot begin until this finishes, because ProcessPackageModules waits on
        /// the flag set in finally.
        /// </summary>
        private void GetPackageDependencies(ApiSwAssignments swAssignments, int? id)
        {
            ApplicationInstallManager.ProgressChanged += ProgressChanged;

            try
            {
                new DependencyManager().GetPackageDependencies(swAssignments);

                logMgr.Info($"Download of module dependencies is complete. ID: {id.GetValueOrDefault()}");

                _completeItem?.Invoke(id, true, "Success");
            }
            finally
            {
                ApplicationInstallManager.ProgressChanged -= ProgressChanged;

                // Set even when a download throws, so that ProcessPackageModules stops waiting.
                AreDependenciesDownloadsComplete = true;
            }
        }

        /// <summary>
        /// Downloads and Runs Package Modules to install and/or update
        /// </summary>
        private async Task ProcessPackageModules(ApiSwAssignments swAssignments)
        {
            // Captured by the module task lambdas, and any failing module sets it to false. It is
            // read only after Task.WaitAll, when every task has ended.
            bool moduleUpdateSucceeded;

            var mgr = new ModuleManager();

            if (swAssignments != null)
            {
                if (swAssignments.Modules != null && swAssignments.Modules.Count > 0)
                {
                    // Sized for every module, but the updater's own module gets no task, so
                    // trailing slots stay null. For example, four modules including the updater
                    // fill slots 0 to 2 and leave slot 3 null, which the Where before WaitAll
                    // filters out.
                    Task[] installTasks = new Task[swAssignments.Modules.Count];
                    int i = 0;

                    moduleUpdateSucceeded = true;

                    // Subscribed until every module task has finished, so that their downloads
                    // report progress.
                    ApplicationInstallManager.ProgressChanged += ProgressChanged;

                    foreach (var module in swAssignments.Modules)
                    {
                        int? id;

                        // The entry whose id is UpdaterExternalId gets no progress item and no
                        // task.
                        if (module.ModExternalId != new Guid(TDAUpdateConfig.UpdaterExternalId))
                        {
                            // AreDependenciesDownloadsComplete is only set by
                            // GetPackageDependencies, which runs on its own task, so no module is
                            // processed until that task has finished its downloads.
                            while (!AreDependenciesDownloadsComplete)
                            {
                                // Yields while polling every 500 ms. Once the flag is true, later
                                // modules pass straight through.
                                await Task.Delay(500);
                                logMgr.Info("Waiting for module dependency downloads to finish");
                            }

                            // The id is created on the loop itself, before the task starts, so
                            // progress entries appear in the order of the module list.
                            id = _addItem?.Invoke("Verify install/version of Module " + module.ModName);

                            try
                            {
                                logMgr.Info($"Assigning taskArray[{i}] to {module.ModName}");

                                // Each module runs on its own task, so modules install
                                // concurrently. The catch below only sees failures in starting the
                                // task; an exception from ProcessModule comes out of Task.WaitAll
                                // as an AggregateException.
                                installTasks[i++] = Task.Factory.StartNew(() =>
                                {
                                    if (mgr.ProcessModule(module))
                                    {
                                        _completeItem?.Invoke(id, true, "Success");
                                    }
                                    else
                                    {
                                        logMgr.Error("Module " + module.ModName + " update failed.");
                                        moduleUpdateSucceeded = false;

                                        //Call the CompleteItem? delegate with success <- false and the error message <- below
                                        _completeItem?.Invoke(id, false, "Please contact an administrator for assistance.");
                                    }
                                });
                            }
                            catch (Exception ex)
                            {
                                logMgr.Error("Module " + module.ModName + " update failed.");
                                moduleUpdateSucceeded = false;

                                _completeItem?.Invoke(id, false, ex.Message);
                            }
                        }
                    }
                    // Blocks this thread until every started module task has ended.
                    Task.WaitAll(installTasks.Where(t => t != null).ToArray());
                    ApplicationInstallManager.ProgressChanged -= ProgressChanged;
                    // Set only after all module tasks finish, which releases the wait loops in
                    // SwUpdating; if an exception is thrown instead, UpdateTDA's catch sets it.
                    ModulesUpdateComplete = true;
                    ModulesUpdateSuccessful = moduleUpdateSucceeded;
                }
                else
                {
                    // A null or empty module list is treated as an error, and the serialized
                    // assignments go into the message so the log shows what was received.
                    throw new Exception("The list of applications is either null or <= 0: " + JsonConvert.SerializeObject(swAssignments));
                }
            }
            else
            {
                throw new Exception("swAssignments is null");
            }
        }

        /// <summary>
        /// Set by GetPackageDependencies and polled by ProcessPackageModules. Being static, it is
        /// shared by every Worker.
        /// </summary>
        public static bool AreDependenciesDownloadsComplete { get; set; }

        /// <summary>
        /// The nullable percentage goes through Convert.ToInt32(object): null gives 0, and halves
        /// round to even, so 42.5 becomes 42 and 43.5 becomes 44. A LogManager is created per call
        /// because a static method cannot use the instance logger.
        /// </summary>
        public static void ProgressChanged(double? progressPercentage)
        {
            var logMgr = new LogManager();
            logMgr.Info($"pqr - {progressPercentage}%");

            if (_setTaskProcessPosition != null)
            {
                _setTaskProcessPosition.Invoke(Convert.ToInt32(progressPercentage));
            }
        }

        /// <summary>
        /// The position callback goes into a static field, so it replaces that of any earlier
        /// Worker.
        /// </summary>
        public Worker(Options options, AddActionItemDelegate addDelegate, CompleteActionItemDelegate completeDelegate,
            Action<int> setTaskProcessPosition,
            Action stepTaskProcess)
        {
            _options = options;
            _addItem = addDelegate;
            _completeItem = completeDelegate;
            _setTaskProcessPosition = setTaskProcessPosition;
            _stepTaskProcess = stepTaskProcess;
        }

        /// <summary>
        /// Leaves every delegate null, so UI reporting is skipped. The static position callback
        /// keeps whatever was set before.
        /// </summary>
        public Worker(Options options)
        {
            _options = options;
        }

        /// <summary>
        /// Builds the OS version from four registry values and sends a GET naming the OS version,
        /// the installed package version and the requested package version.
        /// </summary>
        public async Task ReportMigration(string registrySwaVersion, string expectedPackageVersion)
        {
            try
            {
                var curMajor = commonOps.ReadFromRegistry(RootRegistryPathEnum.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"CurrentMajorVersionNumber");
                var curMinor = commonOps.ReadFromRegistry(RootRegistryPathEnum.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"CurrentMinorVersionNumber");
                var curBuild = commonOps.ReadFromRegistry(RootRegistryPathEnum.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"CurrentBuildNumber");
                var ubr = commonOps.ReadFromRegistry(RootRegistryPathEnum.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"UBR");

                // Convert.ToInt32 parses each registry string, and a non-numeric value throws and
                // skips the report. For example, 10, 0, 12345 and 678 form the version
                // 10.0.12345.678.
                var osVersion = new Version(Convert.ToInt32(curMajor), Convert.ToInt32(curMinor), Convert.ToInt32(curBuild), Convert.ToInt32(ubr));

                using (HttpClient client = new HttpClient())
                {
                    if (!string.IsNullOrWhiteSpace(TDAUpdateConfig.SwManagementApiBaseUrl))
                    {
                        // With the example above, a move from 1.2.3 to 1.3.0 gives the path
                        // "Migration/10.0.12345.678/1.2.3/1.3.0" under the base URL.
                        var url = CommonOpsManager.CombineUrl(TDAUpdateConfig.SwManagementApiBaseUrl, $"Migration/{osVersion}/{registrySwaVersion}/{expectedPackageVersion}");
                        logMgr.Info($"Reporting migration: {url}");

                        var uri = new Uri(url);

                        var response = await client.GetAsync(uri);

                        // Only status 200 counts as success. The body is read and then discarded.
                        if (response != null && response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            logMgr.Error($"Migration report failed: {response?.StatusCode}");
                        }
                    }
                    else
                    {
                        logMgr.Error("SwManagementApiBaseUrl is null or whitespace.");
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure here is only logged, so migration reporting never stops the update.
                logMgr.Error(e);
            }
        }


        /// <summary>
        /// Passes removeAll through. On success it sets the static flags to record a finished core
        /// run with no .NET or WebView2 work pending.
        /// </summary>
        public void CompleteUninstall(Boolean removeAll)
        {
            var id = _addItem?.Invoke("Uninstall solution");

            logMgr.Info("Uninstalling solution");
            try
            {
                if (commonOps.CompleteUninstall(removeAll))
                {
                    CoreUpdateNeeded = true;
                    CoreUpdateSuccessful = true;
                    ModulesUpdateComplete = true;
                    DotNetUpdateNeeded = false;
                    WebViewUpdatedNeeded = false;

                    _completeItem?.Invoke(id, true, "Success");
                }
                else
                {
                    _completeItem?.Invoke(id, false, "Uninstall failed. Please contact an administrator for assistance.");
                }
            }
            catch (Exception e)
            {
                _completeItem?.Invoke(id, false, e.Message);
            }
        }

        /// <summary>
        /// Sets the named event "TDAUpdateStarted" to wake whatever waits on it. Every failure,
        /// including the event not existing, is swallowed, so the call does nothing when no one has
        /// created the event.
        /// </summary>
        public static void Signal()
        {
            try
            {
                var hEvent = EventWaitHandle.OpenExisting("TDAUpdateStarted", System.Security.AccessControl.EventWaitHandleRights.Modify);
                hEvent.Set();
                hEvent.Close();
                hEvent.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Returns true after any uninstall attempt, whatever its outcome. On update it returns
        /// whether a core update was both needed and successful, and the registration path returns
        /// false even when it succeeds.
        /// </summary>
        public async Task<Boolean> Start()
        {
            logMgr.Info("Starting....");
            if (_options.IsUninstall)
            {
                CompleteUninstall(true);
                return true;
            }

            if (_options.IsUpdate)
            {
                logMgr.Info("Updating TDA....");
                await UpdateTDA(_options.UpdateVersion, _options.ReleaseKey);

                logMgr.Info($"Core update needed: {CoreUpdateNeeded}, Modules Update Complete: {ModulesUpdateComplete}");

                // UpdateTDA can return while the .NET, WebView2 and dependency tasks are still
                // running, so this waits on their flags.
                await SwUpdating();

                if (CoreUpdateNeeded && CoreUpdateSuccessful)
                {
                    logMgr.Info("Core updated.  Reboot required.");
                }

                logMgr.Info($"Overall module processing attempt complete. CoreUpdateNeeded: {CoreUpdateNeeded}, CoreUpdateSuccessful = {CoreUpdateSuccessful}, ModulesUpdateComplete: {ModulesUpdateComplete},  ModulesUpdateSuccessful = {ModulesUpdateSuccessful}");

                return CoreUpdateNeeded && CoreUpdateSuccessful;
            }

            // Registration runs in order: optional portal code, Management Server check, version
            // choice, service stop, update, saving the registration data, then service start.
            logMgr.Info("Registering TDA....");
            int? id;
            // Must run before VerifyRegistration, because it overwrites MgmtServerUri and
            // AccessKeyRegistrationKey in the options from the portal response.
            if (!string.IsNullOrEmpty(_options.PortalRegistrationCode))
            {
                logMgr.Info("Verifying Portal Registration Code");

                id = _addItem?.Invoke("Verifying Portal Registration Code");

                try
                {
                    await VerifyPortalRegistrationCode();

                    _completeItem?.Invoke(id, true, "Success");
                    logMgr.Info("Portal Registration Code succesfully verified");
                }
                catch (Exception e)
                {
                    logMgr.Error(e);

                    _completeItem?.Invoke(id, false, e.Message);
                    return false;
                }
            }

            logMgr.Info("Registering with Management Server");

            id = _addItem?.Invoke("Registering with Management Server");

            ValidateRegistrationResponse validateRegistration;

            try
            {
                logMgr.Info("Verifying Management Server registration");

                // _portalRegistrationData is still null here when no portal code was given.
                validateRegistration = await MgmtServer.VerifyRegistration(_options.MgmtServerUri, _portalRegistrationData, _options.AccessKeyRegistrationKey);

                // A missing policy is turned into an exception, so it is reported through the same
                // catch as a failed call.
                if (validateRegistration == null || validateRegistration.VersionPolicy == null || validateRegistration.VersionPolicy.BaseVersion == null)
                {
                    logMgr.Error("No Version Policy received from Management Server");

                    throw new Exception("No Version Policy received from Management Server");
                }

                _completeItem?.Invoke(id, true, "Success");
            }
            catch (Exception e)
            {
                logMgr.Error(e);

                _completeItem?.Invoke(id, false, e.Message);
                return false;
            }

            // Version.Build is -1 when a version has only two parts, so it is clamped to 0. A base
            // version of 2.5 becomes 2.5.0 and triggers the latest-release lookup, while 2.5.7 is
            // used as it is.
            var requiredVersion = new Version(validateRegistration.VersionPolicy.BaseVersion.Major, validateRegistration.VersionPolicy.BaseVersion.Minor,
                validateRegistration.VersionPolicy.BaseVersion.Build < 0 ? 0 : validateRegistration.VersionPolicy.BaseVersion.Build);

            logMgr.Info($"Required TDA Version : {requiredVersion}");

            if (requiredVersion.Build == 0)
            {
                logMgr.Info("Checking for latest release");

                id = _addItem?.Invoke("Checking for latest release");

                using (HttpClient client = new HttpClient())
                {
                    logMgr.Info("Contacting update server");

                    // The query carries the required version, for example packageVersion=2.5.0.
                    var response = await client.GetAsync(CommonOpsManager.CombineUrl(TDAUpdateConfig.UpdateServerUrl, $"api/Packages/GetLatestByMajorMinor?packageVersion={requiredVersion}"));

                    if (response.IsSuccessStatusCode)
                    {
                        string latestVersion = await response.Content.ReadFromJsonAsync<string>();

                        if (latestVersion != null)
                        {
                            try
                            {
                                var tv = new Version(latestVersion);

                                requiredVersion = new Version(tv.Major, tv.Minor, tv.Build);
                            }
                            catch (Exception e)
                            {
                                logMgr.Error(e);

                                _completeItem?.Invoke(id, false, "Invalid response received from update server : " + latestVersion);
                                return false;
                            }
                        }
                        else
                        {
                            logMgr.Error("No content received from update server");

                            _completeItem?.Invoke(id, false, "No content received from update server");
                            return false;
                        }
                    }
                    else
                    {
                        logMgr.Error($"Failed to contact the update server : {response.StatusCode}");

                        _completeItem?.Invoke(id, false, $"Failed to contact the update server : {response.StatusCode}");
                        return false;
                    }
                }
                _completeItem?.Invoke(id, true, "Success");
            }

            logMgr.Info($"Installing version {requiredVersion}");

            _completeItem?.Invoke(_addItem?.Invoke($"Installing version {requiredVersion}"), true, "Success");

            // The service stops before the driver; after the update they are started in the
            // reverse order.
            id = _addItem?.Invoke("Stopping Core Services ...");
            logMgr.Info("Stopping Core Services ...");

            await commonOps.CoreWindowsServiceStop();
            await commonOps.CoreWindowsDriverStop();

            _completeItem?.Invoke(id, true, "Success");

            // UpdateTDA catches its own errors, so this path goes on to save registration data and
            // restart the services even after a failed update.
            await UpdateTDA(requiredVersion, validateRegistration.VersionPolicy.ReleaseKey);

            await SwUpdating();

            id = _addItem?.Invoke("Updating Registration Data ...");

            try
            {
                // Saved only after the update, with the URI and key that the portal code may have
                // replaced.
                await SaveRegistrationData();

                _completeItem?.Invoke(id, true, "Success");
            }
            catch (Exception e)
            {
                _completeItem?.Invoke(id, false, e.Message);
                return false;
            }

            id = _addItem?.Invoke("Starting Core Services ...");

            bool serviceStarted = false;
            try
            {
                await commonOps.CoreWindowsDriverStart();
                await commonOps.CoreWindowsServiceStart();

                // Success is judged by whether the service is running, not by whether the start
                // calls threw.
                serviceStarted = commonOps.CoreWindowsServiceIsRunning();

                if (serviceStarted)
                {
                    _completeItem?.Invoke(id, true, "Success");
                }
                else
                {
                    _completeItem?.Invoke(id, false, "Core Windows service did NOT start. Please contact an administrator for further assistance.");
                }
            }
            catch (Exception e)
            {
                logMgr.Error(e);
                _completeItem?.Invoke(id, false, e.Message);
            }

            if (serviceStarted)
            {
                // Waits one second, then makes up to 40 attempts 250 ms apart, about ten seconds
                // more, to bring the init UI process to the front, stopping at the first success.
                await Task.Delay(1000);
                for (int c = 0; c < 40; ++c)
                {
                    await Task.Delay(250);

                    var found = MakeForeground.BringToForeground("TDA.Init.UI.exe");
                    if (found)
                    {
                        logMgr.Info("Init made foreground");
                        break;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Throws when the code cannot be applied. On success it stores the server URI, the access
        /// key and the server blob that VerifyRegistration and SaveRegistrationData use later.
        /// </summary>
        private async Task VerifyPortalRegistrationCode()
        {
            var pr = new PortalRegistration();

            var drr = await pr.ApplyRegistrationCode(_options.PortalRegistrationCode);

            if (drr == null)
            {
                throw new Exception("We were unable to verify your registration code");
            }

            _options.MgmtServerUri = drr.URI;
            _options.AccessKeyRegistrationKey = drr.AccessKeyRegistrationKey;

            _portalRegistrationData = Encoding.UTF8.GetBytes(drr.ServerBlob);
        }

        private async Task SaveRegistrationData()
        {
            var regData = new RegistrationData { Uri = _options.MgmtServerUri, AccessKeyRegistrationKey = _options.AccessKeyRegistrationKey, PortalRegistrationData = _portalRegistrationData };

            // The registration data is serialized with System.Text.Json, encrypted with an AES
            // instance built from RegistrationData.Key, and Base64-encoded into a single string
            // token.
            var token = Convert.ToBase64String(Encryption.SymEncrypt(Encryption.AesCreate(RegistrationData.Key), System.Text.Json.JsonSerializer.Serialize(regData)));

            logMgr.Info("Saving registration to: " + Path.Combine(_settingKey, "Registration"));

            // A false result from the save becomes an exception, which Start reports as a failed
            // step.
            if (!await commonOps.SaveRegistrationData(Path.Combine(_settingKey, "Registration"), token, _options.IsSilent))
            {
                logMgr.Error("Unable to save registration data.");

                throw new Exception("Unable to save registration data. Please contact an administrator for further assistance.");
            }
        }

        /// <summary>
        /// Polls every 500 ms, in four loops run in a fixed order, with no time limit. A loop whose
        /// Needed flag is false is skipped. The first loop ends on the same flag as the second and
        /// only changes the logged message while core is needed.
        /// </summary>
        private async Task SwUpdating()
        {
            while (CoreUpdateNeeded && !ModulesUpdateComplete)
            {
                await Task.Delay(500);

                logMgr.Info("Waiting for Core module update to complete.");
            }

            while (!ModulesUpdateComplete)
            {
                await Task.Delay(500);

                logMgr.Info("Waiting for modules update to complete.");
            }

            while (DotNetUpdateNeeded && !DotNetUpdateComplete)
            {
                await Task.Delay(500);

                logMgr.Info("Waiting for .NET Runtime install to complete.");
            }

            while (WebViewUpdatedNeeded && !WebViewUpdateComplete)
            {
                await Task.Delay(500);

                logMgr.Info("Waiting for WebView install to complete.");
            }
        }
    }
}
