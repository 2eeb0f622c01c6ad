// Stands in for the ShoWare printing ActiveX (interop interface ShoWareActiveX.ShoWarePrinting) and a plain implementation that keeps
// what it is told and spools each WebPrint job to a file in env SHOWARE_SPOOL (default spool/showare under the working folder).
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace ShoWareActiveX
{
    public interface ShoWarePrinting
    {
        void rpxURL(ref string url);
        void TicketStatusURL(ref string url);
        void ErrorReporterURL(ref string url);
        void setAutoConfirm(ref short confirm);
        string getPrinterList();
        string getPrinterName();
        void selectPrinter(ref string printerName);
        string checkPrinterStatus();
        string checkPrintQueue();
        void checkVersion();
        string getUserAndNetworkInformation { get; }
        void setCanvasSize(ref object width, ref object height);
        void SetErrorVerbosity(ref short level);
        void SetDebug(ref short trueFalse);
        void buildReportFromString(ref string data);
        void printPreview();
        void moveBack();
        void moveNext();
        void sendToURL(ref string url, ref object formData);
        void setMMFCashDrawer(ref string port, ref string openChar);
        short getMMFCashDrawerStatus { get; }
        string getMMFCashDrawerStatusMsg { get; }
        bool WebPrint(ref string printJobName, ref string parameterStr);
    }

    public class ShoWarePrintingStandIn : ShoWarePrinting
    {
        private readonly object sync = new object();
        private string printer = "", rpx = "", ticketStatus = "", errorReporter = "", report = "", drawerPort = "", drawerOpenChar = "";
        private short autoConfirm, verbosity, debug;
        private object canvasWidth, canvasHeight;
        private int page, previews;
        private static int jobNumber;

        public static string SpoolFolder =>
            Path.GetFullPath(Environment.GetEnvironmentVariable("SHOWARE_SPOOL") ?? Path.Combine("spool", "showare"));

        public void rpxURL(ref string url) { lock (sync) rpx = url ?? ""; }
        public void TicketStatusURL(ref string url) { lock (sync) ticketStatus = url ?? ""; }
        public void ErrorReporterURL(ref string url) { lock (sync) errorReporter = url ?? ""; }
        public void setAutoConfirm(ref short confirm) { lock (sync) autoConfirm = confirm; }
        public void selectPrinter(ref string printerName) { lock (sync) printer = printerName ?? ""; }
        public void setCanvasSize(ref object width, ref object height) { lock (sync) { canvasWidth = width; canvasHeight = height; } }
        public void SetErrorVerbosity(ref short level) { lock (sync) verbosity = level; }
        public void SetDebug(ref short trueFalse) { lock (sync) debug = trueFalse; }
        public void buildReportFromString(ref string data) { lock (sync) { report = data ?? ""; page = 0; } }
        public void printPreview() { lock (sync) previews++; }
        public void moveBack() { lock (sync) page = Math.Max(0, page - 1); }
        public void moveNext() { lock (sync) page++; }
        public void checkVersion() { }

        public void setMMFCashDrawer(ref string port, ref string openChar)
        {
            lock (sync) { drawerPort = port ?? ""; drawerOpenChar = openChar ?? ""; }
        }

        public string getPrinterName() { lock (sync) return printer; }

        public string getPrinterList()
        {
            var names = InstalledPrinters();
            lock (sync) if (printer != "" && !names.Contains(printer)) names.Add(printer);
            return string.Join(",", names);
        }

        public string checkPrinterStatus()
        {
            lock (sync)
            {
                if (printer == "") return "No printer selected";
                return $"Printer '{printer}' selected ({(InstalledPrinters().Contains(printer) ? "installed" : "not installed")}), " +
                       $"auto-confirm {autoConfirm}, canvas {canvasWidth ?? "default"} x {canvasHeight ?? "default"}, " +
                       $"report page {page + 1}{(report == "" ? " (no report)" : "")}, previews {previews}, error verbosity {verbosity}, debug {debug}, " +
                       $"rpx '{rpx}', ticket status '{ticketStatus}', error reporter '{errorReporter}'";
            }
        }

        public string checkPrintQueue()
        {
            var jobs = Directory.Exists(SpoolFolder) ? Directory.GetFiles(SpoolFolder, "*.job").Length : 0;
            lock (sync) return $"{jobs} job(s) spooled for '{printer}' in {SpoolFolder}";
        }

        public string getUserAndNetworkInformation
        {
            get
            {
                var addresses = NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString());
                return $"User: {Environment.UserName}; Domain: {Environment.UserDomainName}; Machine: {Environment.MachineName}; " +
                       $"Addresses: {string.Join(", ", addresses)}";
            }
        }

        public short getMMFCashDrawerStatus { get { lock (sync) return (short)(drawerPort == "" ? 0 : 1); } }

        public string getMMFCashDrawerStatusMsg
        {
            get
            {
                lock (sync)
                    return drawerPort == "" ? "No cash drawer set"
                        : $"Cash drawer set on port '{drawerPort}' with open character '{drawerOpenChar}'";
            }
        }

        public void sendToURL(ref string url, ref object formData)
        {
            using var client = new WebClient();
            client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            client.UploadString(url, Convert.ToString(formData) ?? "");
        }

        public bool WebPrint(ref string printJobName, ref string parameterStr)
        {
            Directory.CreateDirectory(SpoolFolder);
            var n = Interlocked.Increment(ref jobNumber);
            string text;
            lock (sync)
                text = $"Printer: {printer}\nJob: {printJobName}\nParameters: {parameterStr}\nRpxURL: {rpx}\n" +
                       $"Canvas: {canvasWidth} x {canvasHeight}\nAutoConfirm: {autoConfirm}\n";
            File.WriteAllText(Path.Combine(SpoolFolder, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{n}.job"), text);
            return true;
        }

        private static List<string> InstalledPrinters()
        {
            var names = new List<string>();
            foreach (string name in PrinterSettings.InstalledPrinters) names.Add(name);
            return names;
        }
    }
}
