// Stands in for the COM host: hands Director the ShoWare ActiveX stand-in the way COM activation would, then runs Director's own Main.
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace DirectorLauncher
{
    internal static class Launcher
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Director.Modules.PrinterModule.Printing = new ShoWareActiveX.ShoWarePrintingStandIn();
            try
            {
                typeof(Director.Listener).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }
}
