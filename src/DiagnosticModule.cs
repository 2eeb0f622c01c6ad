/*
 * Registers the Nancy routes a local frontend uses to check liveness, hand over a private key
 * once, confirm authentication, read or switch the release channel, start an update check and shut
 * the process down. Every route closes over the injected DirectorConfig and over the MainForm
 * found among the open forms. Work that touches that form's controls or starts the updater goes
 * through form.Invoke. Only /confirmAuth and a channel change call RequiresAuthentication.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using AutoUpdaterDotNET;
using Director.Properties;

namespace Director
{
    public class DiagnosticModule : NancyModule
    {
        public DiagnosticModule(DirectorConfig directorConfig)
        {
            var form = (MainForm)Application.OpenForms["MainForm"];

            // The GET and POST forms of /ping return the same liveness message, built from the
            // configured display name and port.
            Get["/ping"] = parameters => new DirectorResponse { isSuccessful = true, message =  
                directorConfig.DirectorDisplayName + " is listening on port " + directorConfig.DirectorPort };
            Get["/"] = parameters => Response.AsJson(
                new
                {
                    machineName = Environment.MachineName,
                    version = Application.ProductVersion,
                    channel = Settings.Default.Channel,
                    message = directorConfig.DirectorDisplayName + " is listening on port " + directorConfig.DirectorPort
                })
                .WithStatusCode(HttpStatusCode.OK);

            Post["/ping"] = parameters => new DirectorResponse { isSuccessful = true, message =  
                directorConfig.DirectorDisplayName + " is listening on port " + directorConfig.DirectorPort};

            // Lightweight version probe — cheap enough to poll frequently from an update
            // panel without confusing the semantics of /ping (liveness).
            Get["/version"] = parameters => new DirectorResponse
            {
                isSuccessful = true,
                message = Application.ProductVersion ?? ""
            };

            Get["/configuration"] = parameters => {
                // Initialization is judged only by whether PrivateKey equals string.Empty. The
                // response is always successful, and the configured flag carries the answer.
                if(directorConfig.PrivateKey == string.Empty)
                    return new DirectorResponse { isSuccessful = true, 
                        message = "Director Not Initialized", data = new {configured = false}};
                return new DirectorResponse { isSuccessful = true, message = "Director initialized", 
                    data = new {configured = true}};
            };

            Post["/configuration"] = parameters => {
                form.Log("Configuring Director connection...");
                var data = this.Bind<ConfigRequest>();
                // The key is written only once. A second POST leaves the stored key unchanged and
                // reports that it was already set.
                if (directorConfig.PrivateKey == string.Empty)
                {
                    directorConfig.PrivateKey = data.pk;
                    return new DirectorResponse { isSuccessful = true, message = "Director Initialized" };
                } 
                return new DirectorResponse { isSuccessful = true, message = "Director already initialized", 
                    data = new {configured = true} };
            };
            
            Get["/confirmAuth"] = parameters => {
                // RequiresAuthentication stops the route early when the current user is not
                // authenticated, so the success message is reached only by authenticated callers.
                this.RequiresAuthentication();
                return new DirectorResponse { isSuccessful = true, message = "Auth was successful"};
            };

            // --- Release channel (remote channel switching) ------------------------
            // Reading the channel and the update check do not require authentication, like
            // the /shutdown endpoint; changing the channel does.

            Get["/director/channel"] = parameters => Response.AsJson(
                new
                {
                    isSuccessful = true,
                    channel = Settings.Default.Channel,
                    potentialChannels = Settings.Default.PotentialChannels.Split(',')
                })
                .WithStatusCode(HttpStatusCode.OK);

            Post["/director/channel"] = parameters => {
                this.RequiresAuthentication();
                var req = this.Bind<ChannelRequest>();
                // A null channel becomes empty and surrounding whitespace is dropped.
                // Array.IndexOf then compares with ordinal string equality, so case must match an
                // entry exactly.
                var newChannel = (req.channel ?? string.Empty).Trim();
                // Entries of the comma-separated list are not trimmed, so a space after a comma
                // becomes part of that entry.
                var valid = Settings.Default.PotentialChannels.Split(',');

                // Rejections still return HTTP 200, so callers must read isSuccessful.
                if (string.IsNullOrEmpty(newChannel) || Array.IndexOf(valid, newChannel) < 0)
                {
                    return Response.AsJson(
                        new { isSuccessful = false,
                              message = "Invalid channel. Valid: " + string.Join(", ", valid) })
                        .WithStatusCode(HttpStatusCode.OK);
                }

                // The setting is saved before the form is updated, so the new channel is already
                // persisted if the UI call later throws.
                Settings.Default.Channel = newChannel;
                Settings.Default.Save();
                // SetChannel touches controls, so it runs on the UI thread through Invoke, which
                // blocks this request until it returns.
                form.Invoke(new Action(() => form.SetChannel(newChannel)));
                form.Log($"Release channel changed to '{newChannel}' via remote request.");

                return Response.AsJson(new { isSuccessful = true, channel = newChannel })
                    .WithStatusCode(HttpStatusCode.OK);
            };

            Post["/director/checkForUpdates"] = parameters => {
                var channel = Settings.Default.Channel;
                form.Log($"Remote update check requested (channel: {channel}).");
                // AutoUpdater is started on the UI thread. Mandatory and ReportErrors are static
                // settings, so they stay set for later update checks.
                form.Invoke(new Action(() =>
                {
                    AutoUpdater.Mandatory = true;
                    AutoUpdater.ReportErrors = true;
                    AutoUpdater.Start("https://director.obnevio.net/" + channel +
                                      "/updateDirector.xml");
                }));
                return Response.AsJson(
                    new { isSuccessful = true,
                          message = $"Update check triggered for channel '{channel}'." })
                    .WithStatusCode(HttpStatusCode.OK);
            };

            Post["/shutdown"] = parameters => {
                form.Log("Received shutdown request. Shutting down Director.");

                // Exit is deferred to a background task so this handler can return its reply
                // before the process ends.
                Task.Run(ShutdownApplication);
                
                return Response.AsJson(new { status = "shutting down" }).WithStatusCode(HttpStatusCode.OK);
            };

           
        }

        private void ShutdownApplication()
        {
            // The half-second pause gives the reply time to go out. Environment.Exit then ends the
            // process, so the steps after Application.Run in Main never execute.
            Thread.Sleep(500);
            System.Environment.Exit(0);
        }
    }
    
    /// <summary>
    /// Body bound by POST /configuration; pk becomes the stored private key.
    /// </summary>
    public class ConfigRequest
    {
        public string pk { get; set; }
    }

    public class ChannelRequest
    {
        public string channel { get; set; }
    }
}
