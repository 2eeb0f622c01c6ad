/*
 * Exposes authenticated HTTP endpoints under /cashdrawers that open a cash drawer in one of two
 * ways, or list the drawers that the point-of-service layer knows about. The /apg route writes a
 * fixed raw byte sequence to a Windows printer queue. The /mmf route finds a CashDrawer device
 * through PosExplorer and runs an Open, Claim, enable, OpenDrawer, Close cycle on it. The root
 * route returns the service object names of every CashDrawer device. All routes log through the
 * main window's Log method.
 */
using Nancy;
using System;
using System.Windows.Forms;
using Nancy.Security;
using Microsoft.PointOfService;
using System.Collections.Generic;

namespace Director.Modules
{
    public class CashDrawerModule : NancyModule
    {
        public CashDrawerModule(DirectorConfig directorConfig) : base("/cashdrawers")
        {
            this.RequiresAuthentication();

            // The window is looked up once, when the module is constructed, and each route lambda
            // captures it. The lookup is by name, so it is null if no open form has that name.
            MainForm form = (MainForm)Application.OpenForms["MainForm"];

            Get["/apg"] = parameters =>
            {
                form.Log("APG Firing");
                string cashDrawerName = Request.Query.PrinterName;
                string p = "EPSON TM-T88V Receipt";
                List<string> htPrinters = new List<string>();

                // With no PrinterName query value, every installed printer is scanned and the last
                // one whose name contains TM-T88 wins. If none matches, the default queue name set
                // above is kept. For example, with installed printers Q1, R TM-T88 and S TM-T88, p
                // ends as S TM-T88.
                if (string.IsNullOrEmpty(cashDrawerName))
                {
                    System.Drawing.Printing.PrinterSettings.StringCollection ht = System.Drawing.Printing.PrinterSettings.InstalledPrinters;
                    for (int i = 0; i < ht.Count; i++)
                    {
                        htPrinters.Add(ht[i]);
                        if (ht[i].Contains("TM-T88"))
                            p = ht[i];
                    }
                }
                else
                {
                    p = cashDrawerName;
                }

                // The bytes are turned into a string with ASCII encoding, which leaves every value
                // below 128 unchanged, and the string is handed to the raw printer helper. Its
                // boolean result alone decides success.
                byte[] arrRawdata = { 27, 112, 48, 55, 121 };
                bool sent = RawPrinterHelper.SendStringToPrinter(p, System.Text.Encoding.ASCII.GetString(arrRawdata));

                // For example, if queue Q2 rejects the write, the message reads 'Q2' drawer kick
                // failed.
                return new DirectorResponse
                {
                    isSuccessful = sent,
                    message = "'" + p + "' drawer kick " + (sent ? "initiated" : "failed")
                };
            };

            Get["/mmf"] = parameters =>
            {
                form.Log("MMF Firing");
                // The query key differs from /apg. Here it is CashDrawerName, and it is compared
                // with each device's service object name rather than a printer queue name.
                string cashDrawerName = Request.Query.CashDrawerName;
                PosExplorer explorer;
                CashDrawer cashDrawer;

                DirectorResponse response = new DirectorResponse()
                {
                    isSuccessful = false,
                    message = ""
                };

                explorer = new PosExplorer();

                DeviceCollection devices =
                    explorer.GetDevices("CashDrawer");

                DeviceInfo deviceInfo = null;
                // Without a name, the first device whose service object name contains Cash_Drawer#
                // is taken, in the order GetDevices returns them. With a name, only an exact,
                // case-sensitive match counts.
                if (string.IsNullOrEmpty(cashDrawerName))
                {
                    foreach (DeviceInfo device in devices)
                    {
                        if (device.ServiceObjectName.Contains("Cash_Drawer#"))
                        {
                            deviceInfo = device;
                            break;
                        }
                    }
                }
                else
                {
                    foreach (DeviceInfo device in devices)
                    {
                        if (device.ServiceObjectName.Equals(cashDrawerName))
                        {
                            deviceInfo = device;
                            break;
                        }
                    }
                }

                if (deviceInfo == null)
                {
                    response.message = "Cash Drawer Not Found. Expected to find a cash drawer named Cash_Drawer#<1-4>";
                    return response;
                }

                // The instance is opened right after this, before the try below. Open must come
                // before DrawerOpened or DeviceName can be read. If Open throws, the finally's
                // Close is not reached.
                cashDrawer = (CashDrawer)explorer.CreateInstance(deviceInfo);

                //Open device so that we can get its properties.
                cashDrawer.Open();
                // The finally closes the device on every exit after Open, including the early
                // returns for an already-open drawer or a failed claim.
                try
                {
                    // A drawer that is already open is reported with isSuccessful false, so the
                    // flag alone does not tell it apart from a failure.
                    if (cashDrawer.DrawerOpened)
                    {
                        response.message = "Cash drawer (" + cashDrawer.DeviceName + ") is already open.";
                        return response;
                    }

                    //Claim the device to get exclusive access and enable it to allow OposCashDrawer::OpenDrawer.
                    try
                    {
                        // Claim waits up to 1000 ms for exclusive access. Any exception, whatever
                        // its cause, is reported as the device being in use.
                        cashDrawer.Claim(1000);
                    }
                    catch
                    {
                        response.message = "Failed to claim (" + cashDrawer.DeviceName + "). It may be in use by another device.";
                        return response;
                    }
                    // The device must be claimed and then enabled before OpenDrawer is accepted,
                    // so this order of calls has to be kept.
                    cashDrawer.DeviceEnabled = true;

                    //Open the specified drawer.
                    cashDrawer.OpenDrawer();
                    response.isSuccessful = true;
                    response.message = "Cash Drawer (" + cashDrawer.DeviceName + ") Opened";

                    return response;
                }
                finally
                {
                    cashDrawer.Close();
                }
            };

            // Returns the bare list of service object names rather than a DirectorResponse. An
            // empty list means no CashDrawer devices are registered.
            Get["/"] = parameters =>
            {
                form.Log("Getting root cash drawer");
                DirectorResponse response = new DirectorResponse();
                response.isSuccessful = false;
                response.message = "";

                PosExplorer explorer = new PosExplorer();

                DeviceCollection devices =
                    explorer.GetDevices("CashDrawer");

                List<string> cashDrawerNames = new List<string>();

                foreach (DeviceInfo device in devices)
                {
                    cashDrawerNames.Add(device.ServiceObjectName);
                }
                return cashDrawerNames;
            };
        }
    }
}
