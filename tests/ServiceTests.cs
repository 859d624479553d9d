using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SyleRen.Tests
{
    // Each test starts the service with the config file that it writes: they run one at a time.
    public class ServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test. Every test therefore starts from the shipped
        /// config unless it writes its own afterwards.
        /// </summary>
        public ServiceTests()
        {
            Service.Config(Service.ShippedConfig);
        }

        // The shipped config file with element in place of its empty SpeechApplicationEXE element.
        static string ConfigWith(string element)
        {
            // If the shipped file has no empty SpeechApplicationEXE element, Replace finds nothing
            // and the shipped config comes back unchanged.
            return Service.ShippedConfig.Replace("<SpeechApplicationEXE></SpeechApplicationEXE>", element);
        }

        [Fact]
        public void StartUpdatesDriverThenTurnsLpalOn()
        {
            using (var service = new Service())
            {
                // Expect needs each text on a line after the previous match. Here LPAL must go on,
                // then off around the driver update, then on again.
                service.Expect("OnStart: By default", "LPALEnable: LPAL on", "UpdateDriver: driver updated", "LPALDisable: LPAL off",
                    "EnableWoV: LPAL enable.", "LPALEnable: LPAL on");
            }
        }

        [Theory]
        [InlineData("WoVEnable=0", "OnStart: WoV configuration has been changed to be disabled.", "CallbackUnregistration: callback unregistered")]
        [InlineData("MicJack=-1", "EnableWoV: Microphone enumeration FAILED. Disable WoV temporarily.", "DisableWoV: LPAL disable.")]
        [InlineData("LPALAvailabilityCheck=1", "OnStart: LPAL is not supported in this system.", "OnStop.")]
        public void StartLeavesWoVOffWhenItCannotRun(string setting, string reason, string result)
        {
            using (var service = new Service(setting))
            {
                service.Expect(reason, result);
                service.Send("stop");
                // The returned lines run from just after result up to the OnStop. line. Skip(1)
                // leaves out the first of them, and no later one may show LPAL being turned on.
                Assert.DoesNotContain("LPALEnable: LPAL on", service.Expect("OnStop.").Skip(1));
            }
        }

        [Fact]
        public void StopReleasesNotificationClientLpalAndCallback()
        {
            using (var service = new Service())
            {
                // Waiting for the registration makes sure stop is sent only after this point in
                // start-up.
                service.Expect("CallbackRegistration: callback registered");
                service.Send("stop");
                service.Expect("OnStop.", "NotificationUnregistration: notification client unregistered",
                    "NotificationDelete: notification client deleted", "LPALDisable: LPAL off", "CallbackUnregistration: callback unregistered");
            }
        }

        [Theory]
        [InlineData("MicJack=0", false)]
        [InlineData("MicJack=1", true)]
        public void ConfigFileChangeUpdatesDriver(string microphone, bool lpalWasOff)
        {
            using (var service = new Service(microphone))
            {
                service.Expect("CallbackRegistration: callback registered");
                // A trailing space changes the file without changing its XML. The next Expect
                // waits for the service to report the change.
                Service.Config(Service.ShippedConfig + " ");
                service.Expect("ConfigFileChanged");
                // Expect returns the lines up to the driver update. With MicJack=1, LPAL must be
                // turned on before it and off after it. With MicJack=0, LPAL must not be turned on
                // at all.
                Assert.Equal(lpalWasOff, service.Expect("UpdateDriver: driver updated").Contains("LPALEnable: LPAL on"));
                if (lpalWasOff)
                    service.Expect("LPALDisable: LPAL off");
            }
        }

        [Fact]
        public void MicrophoneChangeMovesBetweenLpalAndHpal()
        {
            using (var service = new Service())
            {
                service.Expect("CallbackRegistration: callback registered");
                // Set appends, so this MicJack line overrides the earlier one. Command 192 then
                // has the service act on it.
                service.Set("MicJack=1");
                service.Send("192");
                service.Expect("OnCustomCommand: Default microphone change is detected.", "LPALDisable: LPAL off", "HPALEnable: HPAL on");
                service.Set("MicJack=0");
                service.Send("192");
                service.Expect("HPALTerminate: HPAL off", "LPALEnable: LPAL on");
            }
        }

        [Theory]
        [InlineData("DragonEnable=1", "Enable again because callback is specified in registry.", "HPALEnable: HPAL on")]
        [InlineData("DragonEnable=0", "OnCustomCommand: HPAL stop from threadHPALStop.", "HPALDisable: HPAL off")]
        public void HpalConsoleStopped(string dragon, string reason, string result)
        {
            // MicJack=1 brings HPAL up at start. After command 190, DragonEnable decides whether
            // HPAL is enabled again or disabled.
            using (var service = new Service("MicJack=1", dragon))
            {
                service.Expect("HPALEnable: HPAL on");
                service.Send("190");
                service.Expect(reason, result);
            }
        }

        [Fact]
        public void CallbackWatchesRunningSpeechApplication()
        {
            // A copy of sleep, named after this test process's id, gives a running program whose
            // name the config can refer to.
            string name = "spk" + Process.GetCurrentProcess().Id;
            string program = Path.Combine(Path.GetTempPath(), name);
            File.Copy("/bin/sleep", program, true);
            // This config is written before the service starts, and it replaces the shipped one
            // written by the constructor.
            Service.Config(ConfigWith("<SpeechApplicationEXE>" + name + "</SpeechApplicationEXE>"));
            // With the argument 60 the application runs for a minute, unless it is killed sooner.
            using (Process application = Process.Start(program, "60"))
            using (var service = new Service("DragonEnable=0"))
            {
                service.Expect("EnableWoV: LPAL enable.");
                service.Send("191");
                service.Expect("CallbackRegisterOrExitedEventCreate: Exited event create SUCCESS. Callback unregister.",
                    "CallbackUnregistration: callback unregistered");
                // This line is appended before the kill, so it is already in place when the exit
                // handling that the next Expect waits for runs.
                service.Set("DragonEnable=1");
                application.Kill();
                service.Expect("processSpeechMaster_Exited", "CallbackRegistration: callback registered");
            }
            File.Delete(program);
        }

        [Theory]
        [InlineData("<SpeechApplicationEXE></SpeechApplicationEXE>", "Register empty callback", true)]
        [InlineData("<SpeechApplicationEXE>spkNotRunning</SpeechApplicationEXE>", "Register callback after launching Speech Master Application.", true)]
        [InlineData("", "XML file has problem.", false)]
        [InlineData(null, "XML file doesn't exist.", false)]
        public void CallbackWithoutRunningSpeechApplication(string element, string reason, bool registered)
        {
            // null deletes the config file. An empty element removes SpeechApplicationEXE from the
            // XML entirely.
            Service.Config(element == null ? null : ConfigWith(element));
            using (var service = new Service("DragonEnable=0"))
            {
                service.Expect("EnableWoV: LPAL enable.");
                service.Send("191");
                service.Expect(reason);
                service.Send("stop");
                // The callback must be registered by OnStop. when the application is empty or not
                // running. It must not be registered when the file is missing or faulty.
                Assert.Equal(registered, service.Expect("OnStop.").Contains("CallbackRegistration: callback registered"));
            }
        }

        [Fact]
        public void SuspendWithHpalOnTurnsLpalOnAndResumeEnablesWoVAgain()
        {
            using (var service = new Service("MicJack=1"))
            {
                service.Expect("HPALEnable: HPAL on");
                // With HPAL on, suspend must turn it off and turn LPAL on. Resume then moves back
                // to HPAL.
                service.Send("193");
                service.Expect("OnCustomCommand: Suspend.", "HPALTerminate: HPAL off", "LPALEnable: LPAL on",
                    "CallbackRegistration: callback registered");
                service.Send("194");
                service.Expect("OnCustomCommand: Resume.", "LPALDisable: LPAL off", "HPALEnable: HPAL on");
            }
        }

        [Fact]
        public void LogonFollowsWoVEnable()
        {
            // Start-up with WoV disabled ends with the callback unregistered. Each logon then
            // follows the latest WoVEnable line.
            using (var service = new Service("WoVEnable=0"))
            {
                service.Expect("CallbackUnregistration: callback unregistered");
                service.Set("WoVEnable=1");
                service.Send("logon");
                service.Expect("OnSessionChange: WoV was enabled at last session.", "LPALEnable: LPAL on");
                service.Set("WoVEnable=0");
                service.Send("logon");
                service.Expect("OnSessionChange: WoV was disabled at last session.", "LPALDisable: LPAL off",
                    "CallbackUnregistration: callback unregistered");
            }
        }
    }
}
