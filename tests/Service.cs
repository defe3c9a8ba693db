/*
 * Assembly fixture that installs the built CxAudioSvc.exe as a service once for all test classes
 * and deletes it afterwards. Its static helpers, imported by the other tests, run console
 * programs, read and write values in the service key, and poll a condition. ServiceTests starts
 * the installed service and judges its effect only through the registry.
 */
using CxAudioSvc.Util;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The tests share Wine's registry and the one CxAudioSvc service: they run one at a time
[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]
[assembly: AssemblyFixture(typeof(CxAudioSvc.Tests.ServiceInstall))]

namespace CxAudioSvc.Tests
{
    /// <summary>
    /// Installs CxAudioSvc from this build for the tests, as README does, and removes it after them
    /// </summary>
    public sealed class ServiceInstall : IDisposable
    {
        public ServiceInstall()
        {
            // Stop and delete run first, with their exit codes ignored, so that a service already
            // installed cannot make create fail.
            Run("net.exe", "stop CxAudioSvc");
            Run("sc.exe", "delete CxAudioSvc");
            string exe = Path.Combine(AppContext.BaseDirectory, "CxAudioSvc.exe");
            // sc.exe needs the space after binpath=, and the path is quoted in case the build
            // directory contains spaces.
            Assert.Equal(0, Run("sc.exe", $"create CxAudioSvc binpath= \"{exe}\""));
        }

        public void Dispose()
        {
            Run("sc.exe", "delete CxAudioSvc");
        }

        public static int Run(string program, string arguments)
        {
            // Output is read to the end before waiting, so the child cannot block on a full pipe.
            using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true });
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }

        public static void SetService(string name, int value)
        {
            using var key = Registry.LocalMachine.CreateSubKey(GlobalDefinitions.CxAudioSvcKey);
            key.SetValue(name, value);
        }

        public static object Service(string name)
        {
            using var key = Registry.LocalMachine.OpenSubKey(GlobalDefinitions.CxAudioSvcKey);
            // Throws if the service key is missing; the tests write it with SetService first.
            return key.GetValue(name);
        }

        /// <summary>
        /// Polls every 100 ms and returns false once the limit (20 seconds by default) has passed
        /// with the condition still false.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int milliseconds = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    public class ServiceTests
    {
        [Fact]
        public void StartedServiceRunsAudioSSPHelper()
        {
            ServiceInstall.SetService("KeepSSP", 1);
            // PreInstall 2 makes the helper change it to 1, so reading 1 shows that OnStart's
            // thread created the helper.
            ServiceInstall.SetService("PreInstall", 2);
            Assert.Equal(0, ServiceInstall.Run("net.exe", "start CxAudioSvc"));
            try
            {
                // 1.Equals handles both the boxed int and the null that Service returns before the
                // value exists.
                Assert.True(ServiceInstall.WaitUntil(() => 1.Equals(ServiceInstall.Service("PreInstall"))));
            }
            finally
            {
                ServiceInstall.Run("net.exe", "stop CxAudioSvc");
            }
        }

        [Fact]
        public void KeepSSPOtherThan1LeavesEverythingAlone()
        {
            ServiceInstall.SetService("KeepSSP", 0);
            ServiceInstall.SetService("PreInstall", 0);
            Registry.LocalMachine.DeleteSubKeyTree(GlobalDefinitions.AppSyncKey, false);
            Assert.Equal(0, ServiceInstall.Run("net.exe", "start CxAudioSvc"));
            try
            {
                // The only evidence is that no AppSync key appears within three seconds, because
                // KeepSSP 0 should stop the helper from creating SspStatus.
                Thread.Sleep(3000);
                Assert.Null(Registry.LocalMachine.OpenSubKey(GlobalDefinitions.AppSyncKey));
            }
            finally
            {
                ServiceInstall.Run("net.exe", "stop CxAudioSvc");
            }
        }
    }
}
