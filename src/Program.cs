/*
 * Entry point that ensures one running instance, then starts the web listener, runs the main form
 * until it closes, and stops the listener. A named global mutex detects an earlier instance. When
 * one exists, this process asks it to shut down over HTTP, waits, and then kills any remaining
 * process with the same name. The mutex lives in a static field for the whole run, so the name
 * stays claimed.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using log4net;
using Director.Services;
using System.Threading;
using Director.Properties;

namespace Director
{
    class Program
    {
        private static Mutex mutex;

        private static void CheckAndHandleExistingInstance()
        {
            var mutexName = @"Global\ObneVioDirector";
            
            // Access is granted to the world SID so that processes under other accounts can open
            // the same named mutex.
            var mutexSecurity = new MutexSecurity();
            var mutexAccessRule = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null), 
                MutexRights.FullControl, 
                AccessControlType.Allow);
            mutexSecurity.AddAccessRule(mutexAccessRule);

            try
            {
                // initiallyOwned is false because the mutex only marks the name. createdNew
                // reports whether another process already created it.
                mutex = new Mutex(false, mutexName, out var createdNew, mutexSecurity);

                if (!createdNew)
                {
                    try
                    {
                        using var client = new HttpClient();
                        client.Timeout = TimeSpan.FromSeconds(2);
                        client.DefaultRequestHeaders.Add("DirectorUserHeader", "v1-shutdown");
                        // Blocking on Result keeps startup sequential. With the two-second
                        // timeout, a missing or hung instance costs about two seconds before the
                        // catch logs it.
                        var response = client.PostAsync("https://localhost:8888/shutdown", null).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            Logger.Info("Successfully requested shutdown of the old instance.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to connect to the old instance: " + ex.Message);
                    }

                    // The one-second wait covers the old instance's delayed exit, which comes 500
                    // ms after it replies to /shutdown, before the sweep runs.
                    System.Threading.Thread.Sleep(1000);

                    // Sweep any other Director processes the mutex check missed: the
                    // mutex is machine-wide (Global\) but a process in a different
                    // session cannot observe it, and a leftover UI-less instance that
                    // won the port bind first can block this one from ever starting.
                    KillOtherDirectorProcesses();
                }
                else
                {
                    Logger.Info("This is the first instance.");
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Error("Unauthorized access to mutex: " + ex.Message);
            }
        }

        /// <summary>
        /// Terminates every legacy Director process (other than this one) so a
        /// stale UI-less instance cannot orphan the next start or hold the
        /// webserver port. No-op in normal use (no residual instance). Failures
        /// are non-fatal.
        /// </summary>
        private static void KillOtherDirectorProcesses()
        {
            try
            {
                var self = Process.GetCurrentProcess();
                // Matching by process name finds every copy of this executable in any session. The
                // current process is skipped by id and only disposed.
                foreach (var p in Process.GetProcessesByName(self.ProcessName))
                {
                    if (p.Id == self.Id) { p.Dispose(); continue; }
                    try
                    {
                        Logger.Info(string.Format("Killing leftover Director instance (PID {0}, session {1}).", p.Id, p.SessionId));
                        p.Kill();
                        // Waiting up to five seconds lets the killed process release its port
                        // before this instance binds it.
                        p.WaitForExit(5000);
                    }
                    catch (Exception killEx)
                    {
                        // Cross-session processes may need an elevated Director to kill.
                        Logger.Warn(string.Format("Could not kill Director PID {0}: {1} (may be in another session — run as admin).", p.Id, killEx.Message));
                    }
                    finally
                    {
                        p.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("KillOtherDirectorProcesses failed: " + ex.Message);
            }
        }
        
        
        
        static void Main(string[] args)
        {
            OpsVersionState.ReconcileOnStartup();

            var settings = new Settings();
            var listener = new Listener(settings.DirectorUrl);
            
            // The old instance is cleared before Start, so the port is free when this listener
            // binds.
            CheckAndHandleExistingInstance();
            
            listener.Start();
            Logger.Info("Director starting.");
            Application.Run(new MainForm());
            Logger.Info("Director closing.");
            // Reached only after the form closes normally; an exit through /shutdown never gets
            // here.
            listener.Stop();
        }
    }
}
