using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SyleRen.Tests
{
    // Runs the built service under the control stand-in, with the device stand-ins, as the README does.
    sealed class Service : IDisposable
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", ".."));
        public static readonly string ConfigFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Intel", new SyleRen().ServiceName, "data", "WoVconfig.xml");
        public static readonly string ShippedConfig = File.ReadAllText(Path.Combine(Root, "src", "WoVconfig.xml"));

        readonly string settings = Path.GetTempFileName();
        readonly Process process = new Process();
        readonly List<string> lines = new List<string>();
        int next;

        // Starts the service with the shipped settings, each of the given "Name=number" lines after them.
        public Service(params string[] overrides)
        {
            File.Copy(Path.Combine(Root, "stubs", "settings.txt"), settings, true);
            Set(overrides);
            process.StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "ServiceControl.exe") + "\" \"" + Path.Combine(Bin, "SyleRen.exe") + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            process.StartInfo.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "lib");
            process.StartInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            process.StartInfo.EnvironmentVariables["MONO_MANAGED_WATCHER"] = "1";
            process.StartInfo.EnvironmentVariables["STUB_SETTINGS"] = settings;
            process.OutputDataReceived += (sender, e) =>
            {
                lock (lines)
                {
                    if (e.Data != null) lines.Add(e.Data);
                    Monitor.PulseAll(lines);
                }
            };
            process.Start();
            process.StandardInput.AutoFlush = true;
            process.BeginOutputReadLine();
        }

        // Writes the config file in the service's data folder, or deletes it when xml is null.
        public static void Config(string xml)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            if (xml == null)
                File.Delete(ConfigFile);
            else
                File.WriteAllText(ConfigFile, xml);
        }

        // Later lines win over earlier ones in the settings file.
        public void Set(params string[] overrides)
        {
            File.AppendAllLines(settings, overrides);
        }

        public void Send(string control)
        {
            process.StandardInput.WriteLine(control);
        }

        // Waits for a line that holds each text in turn, and returns the lines up to the last of them.
        public List<string> Expect(params string[] texts)
        {
            lock (lines)
            {
                int start = next;
                foreach (string text in texts)
                {
                    int found;
                    while ((found = lines.FindIndex(next, line => line.Contains(text))) < 0)
                    {
                        Assert.True(Monitor.Wait(lines, TimeSpan.FromSeconds(30)), "No \"" + text + "\" in:\n" + string.Join("\n", lines));
                    }
                    next = found + 1;
                }
                return lines.GetRange(start, next - start);
            }
        }

        public void Dispose()
        {
            process.StandardInput.Close(); // the end of input stops the service
            if (!process.WaitForExit(30000)) process.Kill();
            File.Delete(settings);
        }
    }
}
