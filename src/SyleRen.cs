/*
 * Runs as a Windows service that switches a wake-on-voice pipeline between two native paths, LPAL
 * and HPAL, according to registry flags, the active microphone and power or session events.
 * OnStart, OnSessionChange and OnCustomCommand read the registry through queryRegistryDWORD and
 * then call EnableWoV or DisableWoV, which drive the native DLLs and keep the bIsLPALOn and
 * bIsHPALOn flags in step. CallbackRegisterOrExitedEventCreate keeps a driver callback registered
 * while the speech application named in an XML config file is not running, and hooks that
 * process's Exited event while it is. A FileSystemWatcher pushes edits of the config file to the
 * driver. Each handler catches its own exceptions and writes them through the native Log call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SyleRen
{
    public class SyleRen : ServiceBase
    {
        /// <summary>
        /// Set by EnableWoV when LPALEnable returns 0. DisableWoV does not clear it, so callers
        /// that disable reset it themselves.
        /// </summary>
        private bool bIsLPALOn;
        /// <summary>
        /// Set to true before the HPAL thread starts, so a second EnableWoV call while the thread
        /// is still running does not start another.
        /// </summary>
        private bool bIsHPALOn;
        /// <summary>
        /// Only read, in the command 190 branch; that branch restarts HPAL only while this is
        /// false.
        /// </summary>
        private bool bInRecording;
        /// <summary>
        /// Guards commands 193 and 194 so they alternate: a repeated 193 is ignored until a 194
        /// arrives, and a 194 without a preceding 193 does nothing.
        /// </summary>
        private bool bIsSystemCS;
        /// <summary>
        /// Passed to HPALEnable and then set to true, so only the first HPAL start in the service's
        /// lifetime passes false.
        /// </summary>
        private bool ConnectedStandbyNotificationRegistered;
        /// <summary>
        /// Serializes CallbackRegisterOrExitedEventCreate, which can be entered from custom
        /// commands, resume and session logon.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// Counts command 191 for the log only; it is never reset.
        /// </summary>
        private int callbackCount;
        /// <summary>
        /// Process list for the speech application; only the first entry carries the Exited
        /// handler, but RemoveSpeechMasterExitedEvent disposes every entry.
        /// </summary>
        Process[] processesSpeechMaster;
        private FileSystemWatcher configWatcher;
        private IContainer components;

        /// <summary>
        /// Notification client handle. It is shared by OnStart and OnSessionChange, and a zero
        /// value means none has been created yet.
        /// </summary>
        public static IntPtr pNotifier = IntPtr.Zero;
        /// <summary>
        /// Quoted full path of the speech application executable found by the last search.
        /// </summary>
        static string sGeniePath = "";

        /// <summary>
        /// Recursive directory and file search. On an UnauthorizedAccessException in a directory,
        /// it returns an empty sequence for that directory instead of failing the whole walk.
        /// </summary>
        public static class SafeFileEnumerator
        {
            /// <summary>
            /// With AllDirectories, the result lists matches found under each child directory
            /// first, then direct children of parentDirectory that match searchPattern. Any other
            /// option returns only the direct matches.
            /// </summary>
            public static IEnumerable<string> EnumerateDirectories(string parentDirectory, string searchPattern, SearchOption searchOpt)
            {
                try
                {
                    var dirs = Enumerable.Empty<string>();
                    if (searchOpt == SearchOption.AllDirectories)
                    {
                        dirs = Directory.EnumerateDirectories(parentDirectory).SelectMany(x => EnumerateDirectories(x, searchPattern, searchOpt));
                    }
                    return dirs.Concat(Directory.EnumerateDirectories(parentDirectory, searchPattern));
                }
                catch (UnauthorizedAccessException)
                {
                    return Enumerable.Empty<string>();
                }
            }

            /// <summary>
            /// Same recursion as EnumerateDirectories, but collects files. Searching for "abc.exe"
            /// under a root returns matches from nested folders first and the root's own "abc.exe"
            /// last.
            /// </summary>
            public static IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOpt)
            {
                try
                {
                    var dirs = Enumerable.Empty<string>();
                    if (searchOpt == SearchOption.AllDirectories)
                    {
                        dirs = Directory.EnumerateDirectories(path).SelectMany(x => EnumerateFiles(x, searchPattern, searchOpt));
                    }
                    return dirs.Concat(Directory.EnumerateFiles(path, searchPattern));
                }
                catch (UnauthorizedAccessException)
                {
                    return Enumerable.Empty<string>();
                }
            }
        }

        /// <summary>
        /// Native driver entry points. Callers treat 0 from LPALEnable and LPALAvailabilityCheck as
        /// success or supported, and 1 from LPALEnablementCheck as LPAL currently enabled.
        /// </summary>
        [DllImport("IntcWoVDriverDll.dll", CharSet = CharSet.Ansi)]
        public static extern int UpdateDriver();
        [DllImport("IntcWoVDriverDll.dll", CharSet = CharSet.Ansi)]
        public static extern int LPALEnable();
        [DllImport("IntcWoVDriverDll.dll", CharSet = CharSet.Ansi)]
        public static extern int LPALDisable();
        [DllImport("IntcWoVDriverDll.dll", CharSet = CharSet.Ansi)]
        public static extern int LPALAvailabilityCheck();
        [DllImport("IntcWoVDriverDll.dll", CharSet = CharSet.Ansi)]
        public static extern int LPALEnablementCheck();
        [DllImport("IntcWoVDriverDll.dll", CharSet = CharSet.Ansi)]
        public static extern int CallbackRegistration();
        [DllImport("IntcWoVDriverDll.dll", CharSet = CharSet.Ansi)]
        public static extern int CallbackUnregistration();
        [DllImport("IntcWoVDriverDll.dll", CharSet = CharSet.Ansi)]
        public static extern void HPALEnable(bool ConnectedStandbyNotificationRegistered);
        [DllImport("IntcWoVDriverDll.dll", CharSet = CharSet.Ansi)]
        public static extern void HPALDisable();
        [DllImport("IntcWoVDriverDll.dll", CharSet = CharSet.Ansi)]
        public static extern void HPALTerminate();
        [DllImport("IntcWoVDriverDll.dll", CharSet = CharSet.Ansi)]
        public static extern bool IsSpeechMasterApplicationRunning([MarshalAs(UnmanagedType.LPTStr)] string sApplicationPath);
        [DllImport("IntcWoVDriverDll.dll", CharSet = CharSet.Ansi)]
        public static extern bool LaunchConsoleApp([MarshalAs(UnmanagedType.LPTStr)] string sApplicationPath, bool HPAL);

        /// <summary>
        /// getMicJack is read as -1 or less on failure, 0 for the internal microphone and 1 for an
        /// external one. EnableWoV ignores any other value.
        /// </summary>
        [DllImport("IntcWoVAudioDeviceDll.dll", CharSet = CharSet.Ansi)]
        public static extern int getMicJack();
        [DllImport("IntcWoVAudioDeviceDll.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr NotificationCreate();
        [DllImport("IntcWoVAudioDeviceDll.dll", CharSet = CharSet.Ansi)]
        public static extern int NotificationRegistration(IntPtr pNotificationClient);
        [DllImport("IntcWoVAudioDeviceDll.dll", CharSet = CharSet.Ansi)]
        public static extern int NotificationUnregistration(IntPtr pNotificationClient);
        [DllImport("IntcWoVAudioDeviceDll.dll", CharSet = CharSet.Ansi)]
        public static extern void NotificationDelete(IntPtr pNotificationClient);
        /// <summary>
        /// Callers compare each returned registry value with 1. Any other value, including a failed
        /// read, counts as disabled.
        /// </summary>
        [DllImport("IntcWoVRegistryDll.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int queryRegistryDWORD(string lpValueName);
        /// <summary>
        /// Sole diagnostic sink for the class. Every catch block reports through it.
        /// </summary>
        [DllImport("IntcWovLogDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Log(string Log);


        /// <summary>
        /// Registers the event log source the first time the service is constructed. Later
        /// constructions find it existing and skip creation.
        /// </summary>
        public SyleRen()
        {
            InitializeComponent();

            if (!EventLog.SourceExists("Intel(R) Wake on Voice Setup"))
            {
                EventLog.CreateEventSource("Intel(R) Wake on Voice Setup", "Intel(R) Wake on Voice Setup Log");
            }
        }

        /// <summary>
        /// Runs on its own thread, started by EnableWoV and by command 190. The flag is set only
        /// after HPALEnable returns, so a start that throws leaves it false.
        /// </summary>
        private void threadHPALStart()
        {
            Log("threadHPALStart: ConnectedStandbyNotificationRegistered: " + ConnectedStandbyNotificationRegistered.ToString());
            HPALEnable(ConnectedStandbyNotificationRegistered);
            ConnectedStandbyNotificationRegistered = true;
        }

        /// <summary>
        /// Static because it needs no instance state. If LPAL is already enabled, the driver is
        /// updated in place. Otherwise LPAL is turned on just long enough to update and then turned
        /// off again. If LPALEnable fails (non-zero), nothing is pushed.
        /// </summary>
        private static void ConfigFileChanged(Object source, FileSystemEventArgs e)
        {
            try
            {
                Log("ConfigFileChanged");
                if (LPALEnablementCheck() == 1)
                {
                    UpdateDriver();
                }
                else if (LPALEnable() == 0)
                {
                    UpdateDriver();
                    LPALDisable();
                }
            }
            catch (Exception ex)
            {
                Log("ConfigFileChanged: Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Raised when the watched speech application exits. It re-registers the driver callback if
        /// the registry still asks for it, taking over from the Exited hook.
        /// </summary>
        private void processSpeechMaster_Exited(object sender, EventArgs e)
        {
            try
            {
                Log("processSpeechMaster_Exited");
                if (queryRegistryDWORD("DragonEnable") == 1)
                {
                    CallbackRegistration();
                }
            }
            catch (Exception ex)
            {
                Log("processSpeechMaster_Exited (Exception): " + ex.ToString());
            }
        }

        /// <summary>
        /// Decides between two modes from the config file's SpeechApplicationEXE element. If the
        /// application is running, it hooks its Exited event and unregisters the driver callback.
        /// If not, it registers the callback, first launching the application when
        /// LaunchingApplication is true. An empty element registers the callback, while a missing
        /// element or file registers nothing and only logs.
        /// </summary>
        private void CallbackRegisterOrExitedEventCreate(bool LaunchingApplication)
        {
            try
            {
                lock (lockObject)
                {
                    Log("CallbackRegisterOrExitedEventCreate");

                    string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Intel\\Intel(R) Wake on Voice Setup\\data\\";
                    XmlDocument xmlDoc = new XmlDocument();

                    if (File.Exists(path + "WoVconfig.xml"))
                    {
                        xmlDoc.Load(path + "WoVconfig.xml");

                        XmlNode xmlRoot = xmlDoc.DocumentElement;
                        // The leading // matches the element anywhere in the document, not just
                        // under the root.
                        string sXPath = "//IntelWakeonVoice_configurations/SpeechApplicationEXE";

                        XmlNode xmlDragonInfo = xmlRoot.SelectSingleNode(sXPath);

                        if (xmlDragonInfo != null)
                        {
                            string sSpeechApplicationEXE = xmlDragonInfo.InnerXml;

                            if (sSpeechApplicationEXE.Length > 0)
                            {
                                // The element holds a bare name. For "abc", the native check gets
                                // "abc.exe", while GetProcessesByName below gets "abc", since it
                                // expects a name without extension.
                                if (IsSpeechMasterApplicationRunning(sSpeechApplicationEXE + ".exe"))
                                {
                                    Log("CallbackRegisterOrExitedEventCreate: Speech Master Application is running.");

                                    // Drops the hook and handles from an earlier call before
                                    // replacing processesSpeechMaster, so at most one Exited
                                    // handler is attached through this field.
                                    RemoveSpeechMasterExitedEvent();
                                    processesSpeechMaster = Process.GetProcessesByName(sSpeechApplicationEXE);
                                    if (processesSpeechMaster.Count() > 0)
                                    {
                                        // Without EnableRaisingEvents the Exited event is not
                                        // raised, so the callback would never be re-registered.
                                        processesSpeechMaster.First().EnableRaisingEvents = true;
                                        processesSpeechMaster.First().Exited += new EventHandler(processSpeechMaster_Exited);
                                        Log("CallbackRegisterOrExitedEventCreate: Exited event create SUCCESS. Callback unregister.");
                                        // While the hook is in place the callback is off;
                                        // processSpeechMaster_Exited turns it back on.
                                        CallbackUnregistration();
                                    }
                                    else
                                    {
                                        // Reached when the native check says the application runs
                                        // but no process by that name is found, so the callback
                                        // stays registered.
                                        Log("CallbackRegisterOrExitedEventCreate: Exited event create FAILED. Callback register.");
                                        CallbackRegistration();
                                    }
                                }
                                else
                                {
                                    Log("CallbackRegisterOrExitedEventCreate: Speech Master Application is not running.");

                                    if (LaunchingApplication == true)
                                    {
                                        try
                                        {
                                            bool bFileExists = false;
                                            // Searches Program Files, then Program Files (x86),
                                            // recursively. Only the first match is launched
                                            // because of the break.
                                            foreach (var file in SafeFileEnumerator.EnumerateFiles(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), sSpeechApplicationEXE + ".exe", SearchOption.AllDirectories)
                                                .Concat(SafeFileEnumerator.EnumerateFiles(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), sSpeechApplicationEXE + ".exe", SearchOption.AllDirectories)))
                                            {
                                                bFileExists = true;
                                                // Quotes the path so a folder name with spaces stays
                                                // one argument for the launcher.
                                                sGeniePath = "\"" + file + "\"";
                                                Log("CallbackRegisterOrExitedEventCreate: " + sSpeechApplicationEXE + ": " + sGeniePath);
                                                LaunchConsoleApp(sGeniePath, false);
                                                break;
                                            }

                                            if (!bFileExists)
                                            {
                                                Log("CallbackRegisterOrExitedEventCreate: Couldn't find speech master application.");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Log("CallbackRegisterOrExitedEventCreate: Launch Speech Master Application (Exception): " + ex.ToString());
                                        }
                                        // The callback is registered whether the launch succeeded,
                                        // found nothing or threw.
                                        Log("CallbackRegisterOrExitedEventCreate: Register callback after launching Speech Master Application.");
                                        CallbackRegistration();
                                    }
                                    else
                                    {
                                        Log("CallbackRegisterOrExitedEventCreate: Register callback.");
                                        CallbackRegistration();
                                    }
                                }
                            }
                            else
                            {
                                Log("CallbackRegisterOrExitedEventCreate: XML configuration doesn't specify speech master application. Register empty callback");
                                CallbackRegistration();
                            }
                        }
                        else
                        {
                            Log("CallbackRegisterOrExitedEventCreate: XML file has problem.");
                        }
                    }
                    else
                    {
                        Log("CallbackRegisterOrExitedEventCreate: XML file doesn't exist.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log("CallbackRegisterOrExitedEventCreate (Exception): " + ex.ToString());
            }
        }

        /// <summary>
        /// Removes the Exited handler from the first process and disposes all entries. The array
        /// itself stays assigned, so a later call repeats these steps on the same entries.
        /// </summary>
        private void RemoveSpeechMasterExitedEvent()
        {
            if (processesSpeechMaster != null)
            {
                if (processesSpeechMaster.Count() > 0)
                {
                    Log("RemoveSpeechMasterExitedEvent: Exited event remove.");
                    // A new delegate for the same instance method compares equal to the one added,
                    // so this removes the handler attached earlier.
                    processesSpeechMaster.First().Exited -= new EventHandler(processSpeechMaster_Exited);
                }
                foreach (Process process in processesSpeechMaster)
                {
                    process.Dispose();
                }
            }
        }


        /// <summary>
        /// Chooses a path from the microphone. The internal microphone gets LPAL after HPAL is
        /// terminated. An external one gets HPAL after LPAL is disabled. A failed enumeration
        /// disables both, and values above 1 change nothing.
        /// </summary>
        private void EnableWoV()
        {
            try
            {
                Log("EnableWoV");

                int iMicJack = getMicJack();
                Log("EnableWoV: Microphone enumeration returns " + iMicJack.ToString());

                if (iMicJack > -1)
                {
                    // HPAL is terminated first so both paths are never on at once.
                    if (iMicJack == 0) // Internal Mic
                    {
                        if (bIsHPALOn)
                        {
                            Log("EnableWoV: HPAL Terminate. Before enable LPAL.");
                            HPALTerminate();
                            bIsHPALOn = false;
                        }
                        Log("EnableWoV: LPAL enable.");
                        if (LPALEnable() == 0)
                        {
                            bIsLPALOn = true;
                        }
                        else
                        {
                            bIsLPALOn = false;
                        }
                    }
                    else if (iMicJack == 1) // Ext Mic
                    {
                        Log("EnableWoV: LPAL disable.");
                        // The driver check covers LPAL left enabled without this flag set, such as
                        // by the suspend branch or ConfigFileChanged.
                        if (bIsLPALOn || LPALEnablementCheck() == 1)
                        {
                            LPALDisable();
                            bIsLPALOn = false;
                        }

                        // HPALEnable runs on a separate thread, so this method returns without
                        // waiting for it.
                        if (!bIsHPALOn)
                        {
                            Log("EnableWoV: HPAL enable.");
                            bIsHPALOn = true;
                            Thread hpal = new Thread(threadHPALStart);
                            hpal.Start();
                        }
                    }
                }
                else
                {
                    Log("EnableWoV: Microphone enumeration FAILED. Disable WoV temporarily.");
                    DisableWoV();
                    // DisableWoV leaves the flags alone, so they are cleared here to let the next
                    // EnableWoV start from scratch.
                    bIsHPALOn = false;
                    bIsLPALOn = false;
                }
            }
            catch (Exception ex)
            {
                Log("EnableWoV (Exception): " + ex.ToString());
            }
        }

        /// <summary>
        /// Turns off whatever is active without touching the state flags. Callers that need a clean
        /// state clear bIsHPALOn and bIsLPALOn afterwards.
        /// </summary>
        private void DisableWoV()
        {
            try
            {
                // HPAL is only terminated when the flag says it was started. LPAL is also checked
                // against the driver, since it can be on without the flag.
                if (bIsHPALOn)
                {
                    Log("DisableWoV: HPAL terminate.");
                    HPALTerminate();
                }

                Log("DisableWoV: LPAL disable.");
                if (bIsLPALOn || LPALEnablementCheck() == 1)
                {
                    LPALDisable();
                }
            }
            catch (Exception ex)
            {
                Log("DisableWoV (Exception): " + ex.ToString());
            }
        }

        /// <summary>
        /// Runs only when LPALAvailabilityCheck reports support (0), and stops the service
        /// otherwise. It then sets up the config watcher and notifier, pushes the config to the
        /// driver and applies the registry setting.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            try
            {
                Log("OnStart: Service starts.");

                if (LPALAvailabilityCheck() == 0)
                {
                    //FileSystemWatcher - to detect config file change
                    configWatcher = new FileSystemWatcher();
                    configWatcher.Path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Intel\\Intel(R) Wake on Voice Setup\\data\\";
                    // LastWrite alone is watched, so each save of the config file raises
                    // ConfigFileChanged. An editor that writes in several steps can raise it more
                    // than once.
                    configWatcher.NotifyFilter = NotifyFilters.LastWrite;
                    configWatcher.Filter = "WoVconfig.xml";
                    configWatcher.Changed += new FileSystemEventHandler(ConfigFileChanged);
                    configWatcher.EnableRaisingEvents = true;

                    // The zero check keeps a notifier created during an earlier session logon from
                    // being created a second time.
                    if (pNotifier == IntPtr.Zero)
                    {
                        pNotifier = NotificationCreate();
                        NotificationRegistration(pNotifier);
                    }

                    Log("OnStart: By default, use default key phrase, turn on LPAL, and register the callback when the service starts.");
                    // Turns LPAL on only to push the current config with UpdateDriver, then back
                    // off. EnableWoV below then decides which path to turn on.
                    LPALEnable();
                    UpdateDriver();
                    LPALDisable();

                    if (queryRegistryDWORD("WoVEnable") == 1)
                    {
                        EnableWoV();
                        // The callback logic only runs once WoV itself is enabled.
                        if (queryRegistryDWORD("DragonEnable") == 1)
                        {
                            CallbackRegisterOrExitedEventCreate(false);
                        }
                    }
                    else
                    {
                        Log("OnStart: WoV configuration has been changed to be disabled.");

                        DisableWoV();
                        bIsHPALOn = false;
                        bIsLPALOn = false;

                        // With WoV disabled, neither the driver callback nor the process hook
                        // should remain.
                        CallbackUnregistration();
                        RemoveSpeechMasterExitedEvent();
                    }
                }
                else
                {
                    Log("OnStart: LPAL is not supported in this system.");
                    // Stop is requested from inside OnStart, so OnStop runs its own availability
                    // check and skips teardown here too.
                    Stop();
                }
            }
            catch (Exception ex)
            {
                Log("OnStart (Exception): " + ex.ToString());
            }
        }

        /// <summary>
        /// Applies the same availability check as OnStart, so the watcher and notifier are only
        /// released when OnStart set them up.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                Log("OnStop.");

                base.OnStop();

                if (LPALAvailabilityCheck() == 0)
                {
                    configWatcher.Dispose();
                    // The handle is not reset after deletion, so pNotifier keeps its old value.
                    if (pNotifier != IntPtr.Zero)
                    {
                        NotificationUnregistration(pNotifier);
                        NotificationDelete(pNotifier);
                    }

                    DisableWoV();
                    CallbackUnregistration();
                    RemoveSpeechMasterExitedEvent();
                }
            }
            catch (Exception ex)
            {
                Log("OnStop (Exception): " + ex.ToString());
            }
        }

        /// <summary>
        /// Dispatches numeric commands sent through the service controller. Per the logs, 190
        /// handles an HPAL stop, 191 a callback, 192 a default microphone change, and 193 and 194
        /// suspend and resume.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            try
            {
                if (command == 190)
                {
                    // HPAL is restarted only when the callback flag is set, HPAL was on and no
                    // recording is flagged. Otherwise it is disabled and its flag cleared.
                    if (queryRegistryDWORD("DragonEnable") == 1 && bIsHPALOn && bInRecording == false)
                    {
                        HPALTerminate();
                        Process[] processes = Process.GetProcessesByName("IntcWoVHPALConsole");
                        // Waits for the first HPAL console process to exit before starting a new
                        // HPAL thread, so two console instances do not overlap. bIsHPALOn stays
                        // true across the restart.
                        if (processes.Count() > 0)
                            processes.First().WaitForExit();

                        Log("OnCustomCommand: HPAL stop from threadHPALStop. Enable again because callback is specified in registry.");
                        Thread hpal = new Thread(threadHPALStart);
                        hpal.Start();
                    }
                    else
                    {
                        Log("OnCustomCommand: HPAL stop from threadHPALStop.");
                        HPALDisable();
                        bIsHPALOn = false;
                    }
                }
                else if (command == 191)
                {
                    callbackCount++;
                    Log("Callback: " + callbackCount.ToString());

                    // Passing true lets the speech application be launched if it is not running.
                    CallbackRegisterOrExitedEventCreate(true);
                }
                else if (command == 192)
                {
                    Log("OnCustomCommand: Default microphone change is detected.");
                    if (queryRegistryDWORD("WoVEnable") == 1)
                    {
                        EnableWoV();
                    }
                }
                else if (command == 193)
                {
                    // On suspend, only an active HPAL is changed. It is terminated and LPAL is
                    // enabled in its place. LPALEnable's result is not checked, and bIsLPALOn is
                    // not updated here.
                    if (!bIsSystemCS)
                    {
                        bIsSystemCS = true;
                        Log("OnCustomCommand: Suspend.");
                        if (bIsHPALOn)
                        {
                            HPALTerminate();
                            Log("OnCustomCommand: HPAL Terminate.");
                            bIsHPALOn = false;
                            LPALEnable();
                            if (queryRegistryDWORD("DragonEnable") == 1)
                            {
                                CallbackRegistration();
                            }
                        }
                    }
                }
                else if (command == 194)
                {
                    if (bIsSystemCS)
                    {
                        bIsSystemCS = false;
                        Log("OnCustomCommand: Resume.");
                        // Resume reapplies the microphone choice only when LPAL is enabled
                        // according to the driver.
                        if (LPALEnablementCheck() == 1)
                        {
                            // Waits 3000 ms (3 s) before EnableWoV so getMicJack sees the
                            // recovered audio device.
                            Thread.Sleep(3000); // Give time to recover the audio device.
                            EnableWoV();
                            if (queryRegistryDWORD("DragonEnable") == 1)
                            {
                                CallbackRegisterOrExitedEventCreate(false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("OnCustomCommand (Exception): " + ex.ToString());
            }
        }

        /// <summary>
        /// Only SessionLogon is handled. It recreates the notifier if none exists and then applies
        /// the registry setting. WoV is started only when neither path is already on.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                base.OnSessionChange(changeDescription);
                if (changeDescription.Reason == SessionChangeReason.SessionLogon)
                {
                    Log("OnSessionChange: SessionLogon");

                    if (pNotifier == IntPtr.Zero)
                    {
                        pNotifier = NotificationCreate();
                        NotificationRegistration(pNotifier);
                    }

                    if (queryRegistryDWORD("WoVEnable") == 1)
                    {
                        // If both flags are false, nothing is running yet. If either is set, this
                        // logon leaves the current path in place.
                        if (!bIsLPALOn && !bIsHPALOn)
                        {
                            Log("OnSessionChange: WoV was enabled at last session.");
                            EnableWoV();
                            if (queryRegistryDWORD("DragonEnable") == 1)
                            {
                                CallbackRegisterOrExitedEventCreate(false);
                            }
                        }
                        else
                        {
                            Log("OnSessionChange: WoV was already enabled. No action is needed.");
                        }
                    }
                    else
                    {
                        Log("OnSessionChange: WoV was disabled at last session.");
                        DisableWoV();
                        bIsHPALOn = false;
                        bIsLPALOn = false;

                        CallbackUnregistration();
                        RemoveSpeechMasterExitedEvent();
                    }
                }
            }
            catch (Exception ex)
            {
                Log("OnSessionChange (Exception): " + ex.ToString());
            }
        }

        /// <summary>
        /// Releases the designer container, then lets ServiceBase release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// CanHandleSessionChangeEvent must be true for OnSessionChange to be called, and
        /// CanHandlePowerEvent enables power event delivery. ServiceName is the name the service is
        /// registered and controlled under.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.ServiceName = "Intel(R) Wake on Voice Setup";
        }
    }
}
