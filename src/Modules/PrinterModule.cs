/*
 * Exposes HTTP endpoints under /printers that relay calls to one shared COM printing object, and
 * queues web print jobs for a background thread. Every request first passes a Before hook. The
 * hook binds PrintParams, makes sure the shared object exists through GetBocaPrinter, and presets
 * a 204 No Content response that most routes return unchanged. Jobs posted to /webprint go onto a
 * static PrintQueue. Its thread prints the jobs one at a time through the same shared object and
 * logs progress to the main window.
 */
using Nancy;
using Nancy.ModelBinding;
using ShoWareActiveX;
using System;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Threading;
using Nancy.Security;
using Microsoft.PointOfService;
using System.Collections.Generic;
using Nancy.Extensions;
using System.Drawing.Printing;

namespace Director.Modules
{
    public class PrinterModule : NancyModule
    {

        /// <summary>
        /// Static so that one COM instance outlives each per-request module and is shared with the
        /// print queue thread. It stays null until creation succeeds.
        /// </summary>
        public static ShoWarePrinting Printing { get; set; }

        private MainForm form = (MainForm)Application.OpenForms["MainForm"];

        /// <summary>
        /// Created by a static initializer, so one queue and one background thread exist per
        /// process, started when the class is first used.
        /// </summary>
        private static PrintQueue queue = new PrintQueue();

        public PrinterModule(DirectorConfig directorConfig) : base("/printers")
        {
            this.RequiresAuthentication();

            // Runs before every route, and returning null lets the route go on. The printerName
            // bound here matters only when the shared object is first created. The preset 204
            // response is what the routes that return Context.Response send back.
            this.Before += ctx =>
            {
                PrintParams P_Params = this.Bind<PrintParams>();
                Printing = GetBocaPrinter(P_Params.printerName);
                ctx.Response = new Response()
                {
                    StatusCode = HttpStatusCode.NoContent
                };
                return null;
            };

            Get["/"] = parameters =>
            {
                return Response.AsJson(GetPrinterList());
            };

            // Returns as soon as the job is queued. The print result is only logged later by the
            // queue thread.
            Post["/webprint"] = parameters =>
            {
                PrintParams P_Params = this.Bind<PrintParams>();
                queue.Enqueue(P_Params);
                return "Print job added to queue.";
            };

            Post["/rpxurl"] = parameters =>
            {
                PrintParams P_Params = this.Bind<PrintParams>();
                // PrintParams exposes fields rather than properties because C# lets only fields,
                // not properties, be passed by ref.
                Printing.rpxURL(ref P_Params.url);
                return Context.Response;
            };

            Post["/ticketstatusurl"] = parameters =>
            {
                PrintParams P_Params = this.Bind<PrintParams>();
                Printing.TicketStatusURL(ref P_Params.url);
                return Context.Response;
            };

            Post["/errorreporterurl"] = parameters =>
            {
                PrintParams P_Params = this.Bind<PrintParams>();
                Printing.ErrorReporterURL(ref P_Params.url);
                return Context.Response;
            };

            Post["/setautoconfirm"] = parameters =>
            {
                PrintParams P_Params = this.Bind<PrintParams>();
                Printing.setAutoConfirm(ref P_Params.confirm);
                return Context.Response;
            };

            Post["/getprinterlist"] = parameters =>
            {
                return Printing.getPrinterList();
            };

            // The reply is the active printer name, then a comma, then the list text. For example,
            // active printer P2 gives P2 followed by a comma and the list.
            Get["/getprinterlistwithactiveprinter"] = parameters =>
            {
                string printerList = Printing.getPrinterList();
                return Printing.getPrinterName() + "," + printerList;
            };

            Post["/getprintername"] = parameters =>
            {
                return Printing.getPrinterName();
            };

            Post["/selectprinter"] = parameters =>
            {
                PrintParams P_Params = this.Bind<PrintParams>();
                Printing.selectPrinter(ref P_Params.printerName);
                return Context.Response;
            };

            Post["/checkprinterstatus"] = parameters =>
            {
                return Printing.checkPrinterStatus();
            };

            Get["/checkprintqueue"] = parameters =>
            {
                string state = Printing.checkPrintQueue();
                form.Log("Print Queue: " + state);
                return state;
            };

            Post["/checkversion"] = parameters =>
            {
                Printing.checkVersion();
                return Context.Response;
            };

            Post["/getuserandnetworkinformation"] = parameters =>
            {
                string state = Printing.getUserAndNetworkInformation;
                form.Log(state);
                return state;
            };

            // The COM method takes object references, so the width and height strings are put into
            // object locals to match that signature.
            Post["/setcanvassize"] = parameters =>
            {
                PrintParams P_Params = this.Bind<PrintParams>();
                object width = P_Params.width;
                object height = P_Params.height;
                Printing.setCanvasSize(ref width, ref height);
                return Context.Response;
            };

            // Always passes 0. The request body is not read by this route, and the same holds for
            // setdebug below.
            Post["/seterrorverbosity"] = parameters =>
            {
                short iOne = 0;
                Printing.SetErrorVerbosity(ref iOne);
                return Context.Response;
            };

            Post["/setdebug"] = parameters =>
            {
                short TrueFalse = 0;
                Printing.SetDebug(ref TrueFalse);
                return Context.Response;
            };

            Post["/buildreportfromstring"] = parameters =>
            {
                // Any exception from the call is replaced by a fixed text message instead of the
                // 204 response.
                try
                {
                    string data = "";
                    Printing.buildReportFromString(ref data);
                }
                catch (Exception)
                {
                    return "10001: ActiveX Error Reported - If your calibration ticket printed successfully, disregard this error. If not, restart Director and ShoWare and try printing your ticket again. If issue persists contact your ShoWare representative.";
                }
                return Context.Response;
            };

            Post["/printpreview"] = parameters =>
            {
                Printing.printPreview();
                return Context.Response;
            };

            Post["/moveback"] = parameters =>
            {
                Printing.moveBack();
                return Context.Response;
            };

            Post["/movenext"] = parameters =>
            {
                Printing.moveNext();
                return Context.Response;
            };

            Post["/sendtourl"] = parameters =>
            {
                PrintParams P_Params = this.Bind<PrintParams>();
                string url = P_Params.url;
                // This local named form holds the posted form data. It hides the MainForm field
                // inside this lambda only.
                object form = P_Params.formData;
                Printing.sendToURL(ref url, ref form);
                return Context.Response;
            };

            Post["/setcashdrawer"] = parameters =>
            {
                PrintParams P_Params = this.Bind<PrintParams>();

                // The port and open-character values are logged before they are passed by ref to
                // the COM object.
                form.Log("Setting cash drawer - Port: " + P_Params.sPort + ", OpenChar: " + P_Params.sOpenChar);

                string port = P_Params.sPort;
                string OpenChar = P_Params.sOpenChar;
                Printing.setMMFCashDrawer(ref port, ref OpenChar);

                return Context.Response;
            };

            Get["/getcashdrawerstatus"] = parameters =>
            {
                // The numeric status is returned as its text, so 0 becomes the string 0.
                short state = Printing.getMMFCashDrawerStatus;
                form.Log("Cash Drawer Status: " + state.ToString());
                return state.ToString();
            };

            Get["/getcashdrawerstatusmsg"] = parameters =>
            {
                string state = Printing.getMMFCashDrawerStatusMsg;
                form.Log("Cash Drawer Status Message: " + state);
                return state;
            };
        }

        /// <summary>
        /// Creates the COM object from its CLSID only while Printing is null. Once it is set, later
        /// calls ignore printerName and return the existing instance. A null printerName keeps the
        /// object's own current printer. Exceptions are logged, not thrown, so Printing can stay
        /// null. If the failure happens after assignment, Printing stays set without the requested
        /// printer selected.
        /// </summary>
        public ShoWarePrinting GetBocaPrinter(string printerName)
        {
            if (PrinterModule.Printing == null)
            {
                try
                {
                    Type t = Type.GetTypeFromCLSID(new Guid("BF535BD4-74E1-4A30-9761-3406B2F38A2F"));
                    PrinterModule.Printing = (ShoWarePrinting)Activator.CreateInstance(t);
                    string currPrinterName = printerName ?? Printing.getPrinterName();
                    Printing.selectPrinter(ref currPrinterName);
                    form.Log("Printer " + printerName + " selected.");
                }
                catch (Exception ex)
                {
                    form.Log(ex.Message);
                }
            }
            return PrinterModule.Printing;
        }

        /// <summary>
        /// Lists the local Windows printer queues through System.Drawing.Printing, independent of
        /// the COM object's own list.
        /// </summary>
        public List<string> GetPrinterList()
        {
            List<string> printers = new List<string>();
            foreach (var printer in PrinterSettings.InstalledPrinters)
            {
                printers.Add(printer.ToString());
            }            
            return printers;
        }

        /// <summary>
        /// Single-consumer queue: Enqueue may be called from any request thread, and one background
        /// thread drains the jobs in the order they were added.
        /// </summary>
        public class PrintQueue
        {
            MainForm form;
            BlockingCollection<PrintParams> _jobs = new BlockingCollection<PrintParams>();

            public PrintQueue()
            {
                form = (MainForm)Application.OpenForms["MainForm"];
                // IsBackground lets the process exit without waiting on the blocking loop.
                var thread = new Thread(OnStart) { IsBackground = true };
                thread.Start();
            }

            public void Enqueue(PrintParams job)
            {
                _jobs.Add(job);
            }

            /// <summary>
            /// Touched only by the queue thread, so it needs no locking. It counts every job
            /// attempted, including failed ones, because it is incremented before the try.
            /// </summary>
            int jobsCompleted = 0;

            private void OnStart()
            {
                // GetConsumingEnumerable blocks while the collection is empty. The loop never
                // ends, because CompleteAdding is never called.
                foreach (var job in _jobs.GetConsumingEnumerable())
                {
                    // The form may not exist yet when the static queue is built, so it is looked
                    // up again here when needed.
                    if (form == null) form = (MainForm)Application.OpenForms["MainForm"];
                    jobsCompleted++;
                    form.Log("Printing...");
                    form.Log("Job " + job.printJobName + " printing, with " + job.ParameterStr);
                    try
                    {
                        // Uses the shared Printing that the Before hook sets. If it is still null,
                        // the exception is caught and logged like any other print failure.
                        bool printStatus = PrinterModule.Printing.WebPrint(ref job.printJobName, ref job.ParameterStr);
                        form.Log("Printing completed succesfully? " + printStatus.ToString());
                    }
                    catch (Exception ex)
                    {
                        form.Log(ex.Message);
                    }
                    form.Log("Jobs Completed: " + jobsCompleted.ToString() + Environment.NewLine);
                }
            }
        }
    }

    /// <summary>
    /// The binding target for all printer routes. Each route reads only the fields it needs, and
    /// fields left unset stay null or 0.
    /// </summary>
    public class PrintParams
    {
        public string printerName;
        public string printJobName;
        public string ParameterStr;
        public string url;
        public short confirm;
        public string width;
        public string height;
        public string formData;
        public string sPort;
        public string sOpenChar;
    }
}
