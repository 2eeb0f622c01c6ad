/*
 * Plugs Nancy into the OWIN pipeline that Listener starts through WebApp.Start<Startup>.
 */
using Nancy;
using Nancy.Owin;
using Owin;

namespace Director
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            app.UseNancy();
        }
    }
}
