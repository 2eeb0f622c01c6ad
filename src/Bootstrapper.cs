/*
 * Sets up the Nancy host for Director. The container gets one shared DirectorConfig and the
 * onsite-payment service chosen by the OpsVersion app setting. Every request passes a hook that
 * sets the user from a header and answers CORS preflight, and then a hook that adds the CORS
 * headers. Static helpers serve the rest of the program: logging to the main window when it is
 * open, an administrator check, waiting for the OPS V2 service after a configuration change, and a
 * one-shot message file that outlives a restart (write it before, take it after).
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using Director.Security;
using Director.Services;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.TinyIoc;

namespace Director
{
    public class Bootstrapper : DefaultNancyBootstrapper
    {
        /// <summary>
        /// Built from the application base folder on every use, so WriteRestartMessage and
        /// TakeRestartMessage always agree on the file.
        /// </summary>
        private static string RestartMessageFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "restart-message.txt");

        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            base.ConfigureApplicationContainer(container);
            container.Register(new DirectorConfig());

            // A missing setting means V1, and only "V2" in any letter case selects V2: "v2" picks
            // V2, while "2" or "V3" fall back to V1.
            var opsVersion = ConfigurationManager.AppSettings["OpsVersion"] ?? "V1";
            if (opsVersion.Equals("V2", StringComparison.OrdinalIgnoreCase))
            {
                container.Register<IOnsitePaymentService, OpsV2PaymentService>().AsSingleton();
                container.Register<OpsV2ConfigService>().AsSingleton();
            }
            else
            {
                container.Register<IOnsitePaymentService, OpsV1PaymentService>().AsSingleton();
                // OnsitePaymentModule reads a null OpsV2ConfigService as V1 mode.
                container.Register<OpsV2ConfigService>((c, p) => null);
            }
        }

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            base.ApplicationStartup(container, pipelines);
            // Resolved once at startup. Since an instance was registered, the hook below reads
            // this same object's PrivateKey on every request, so a key set later is seen.
            var directorConfig = container.Resolve<DirectorConfig>();

            pipelines.BeforeRequest += ctx =>
            {
                // The user is set before the OPTIONS check, so preflight requests also go through
                // FromHeader. When the header is absent, FirstOrDefault passes null.
                ctx.CurrentUser = DirectorUserIdentity.FromHeader(ctx.Request.Headers["DirectorUserHeader"].FirstOrDefault(), directorConfig.PrivateKey);
                // A non-null response from a BeforeRequest hook ends the request before any module
                // runs, so a preflight OPTIONS gets an empty 200.
                return ctx.Request.Method == "OPTIONS" ? new Response { StatusCode = HttpStatusCode.OK } : null;
            };
            // Runs once the response exists; CorsHandler adds the cross-origin headers to it.
            pipelines.AfterRequest += ctx => CorsHandler.HandleCors(ctx);
        }

        /// <summary>
        /// Looks the form up by its Name. Application.OpenForms gives null when no such form is
        /// open, and the cast keeps that null, so LogToUi can fall back.
        /// </summary>
        private static MainForm OpenMainForm => (MainForm)Application.OpenForms["MainForm"];

        /// <summary>
        /// Usable from worker threads, because MainForm.Log posts to the UI thread when needed.
        /// Both branches reach the log4net file, since MainForm.Log also calls Logger.Info.
        /// </summary>
        public static void LogToUi(string message)
        {
            var form = OpenMainForm;
            if (form != null)
                form.Log(message);
            else
                Logger.Info(message);
        }

        public static bool IsRunningAsAdmin()
        {
            // True only when the process token holds the Administrators role; under UAC a
            // non-elevated administrator gets false.
            using (var identity = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>Waits (up to 60 s, a try every 2 s) for the restarting OPS V2 service to answer again.</summary>
        public static void PollOpsV2ServiceUp(OpsV2ConfigService opsV2ConfigService)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                // The sleep comes before each ping, so the first try is 2 s after the call, and
                // the 60 s budget allows about 30 tries.
                System.Threading.Thread.Sleep(2000);
                var status = opsV2ConfigService.TryPingStatus(2, 1, 0);
                // A null status or either of the two running messages ends the wait as "up"; any
                // other status keeps polling.
                if (status == null || status == OpsV2ConfigService.MsgRunningNoProvider || status == OpsV2ConfigService.MsgRunningBadConfig)
                {
                    LogToUi("[OPS V2] Service is back up after the configuration change" + (status == null ? "." : ": " + status));
                    return;
                }
            }
            LogToUi("[OPS V2] Service did not come back within 60 seconds after the configuration change.");
        }

        public static void WriteRestartMessage(string message)
        {
            File.WriteAllText(RestartMessageFile, message);
        }

        /// <summary>The message written before the last restart, once; null when there is none.</summary>
        public static string TakeRestartMessage()
        {
            if (!File.Exists(RestartMessageFile))
                return null;
            var message = File.ReadAllText(RestartMessageFile);
            // Deleted right after reading, so the message is shown only once. If the delete
            // throws, the exception reaches the caller and the file stays.
            File.Delete(RestartMessageFile);
            return message;
        }
    }
}
