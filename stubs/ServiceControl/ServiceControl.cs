// Stand-in for the Windows service control manager, which is not on this machine. It runs the
// service assembly's entry point, takes the services that it hands to ServiceBase.Run, starts the
// service and sends it a control for each line of standard input: a number to OnCustomCommand,
// "logon" to OnSessionChange, "stop" (or the end of input) to OnStop. It does nothing else.
using System;
using System.Reflection;
using System.ServiceProcess;

namespace ServiceControl
{
    static class Program
    {
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        static ServiceBase service;

        static void Run(ServiceBase[] services)
        {
            service = services[0];
        }

        static void Send(string control, object argument)
        {
            typeof(ServiceBase).GetMethod(control, Hidden).Invoke(service, argument == null ? null : new object[] { argument });
        }

        static void Main(string[] args)
        {
            FieldInfo runService = typeof(ServiceBase).GetField("RunService", BindingFlags.NonPublic | BindingFlags.Static);
            runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType, ((Action<ServiceBase[]>)Run).Method));
            Assembly.LoadFrom(args[0]).EntryPoint.Invoke(null, null);

            Send("OnStart", new string[0]);
            string line;
            while ((line = Console.ReadLine()) != null && line != "stop")
            {
                int command;
                if (line == "logon")
                {
                    Send("OnSessionChange", Activator.CreateInstance(typeof(SessionChangeDescription), Hidden, null, new object[] { SessionChangeReason.SessionLogon, 1 }, null));
                }
                else if (int.TryParse(line, out command))
                {
                    Send("OnCustomCommand", command);
                }
            }
            Send("OnStop", null);
        }
    }
}
