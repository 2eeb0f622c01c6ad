/*
 * Hosts the OWIN web app configured by Startup at the given URL and logs the process identity when
 * it starts. If startup fails, it shows the user an explanation and rethrows. Stop disposes the
 * handle that Start stores, so Start must succeed before Stop is called.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Owin.Hosting;
using log4net;
using Director.Services;
using System.Net;
using System.Net.Sockets;

namespace Director
{
    public class Listener
    {
        private IDisposable listener;
        private string url;

        public Listener(string directorUrl)
        {
            url = directorUrl;
        }

        public void Start()
        {
            // Set in log4net's global context so that any layout referencing pid can tag later log
            // lines with this process id.
            log4net.GlobalContext.Properties["pid"] = Process.GetCurrentProcess().Id;
            Logger.Info("Director is listening on " + url + " - Full domain username: " 
                                                       + WindowsIdentity.GetCurrent().Name 
                                                       + " - Logged on windows user:"
                                                       + Environment.UserName);
            Logger.Info("Version: " + Application.ProductVersion);
            try
            {
                // The returned IDisposable is the running server. Keeping it is what lets Stop
                // shut the server down.
                listener = WebApp.Start<Startup>(url);
            }
            catch (TargetInvocationException tie)
            {
                // Owin wraps startup failures; the real cause is in InnerException.
                var cause = tie.InnerException ?? tie;
                Logger.Error("Director webserver failed to start. Underlying error: " + cause.Message, cause);

                // Listener and socket errors are reported as a busy port; anything else is
                // reported as a startup or configuration fault. This choice picks the dialog text.
                var isPortProblem = cause is HttpListenerException || cause is SocketException;
                MessageBox.Show(
                    isPortProblem
                        ? "Director could not bind its webserver port (8888). " +
                          "Another application or a leftover Director instance may be using it. " +
                          "Close it (or reboot) and try again."
                        : "Director could not start, but this is NOT a port problem. The underlying error was:\n\n" +
                          cause.Message + "\n\n" +
                          "(Often a bad configuration file.) See the Director log for full details.",
                    "Director unable to start",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                // Rethrowing after the dialog lets the failure propagate to Main, so the main form
                // is never started.
                throw;
            }
        }

        public void Stop()
        {
            Logger.Info("Director stopped listening.");
            listener.Dispose();
        }
    }
}
