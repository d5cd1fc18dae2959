using System;
using System.Text;
using CUSBLib;

namespace CUSBLibExample
{
    /// <summary>
    /// Uses CUSBLib as a caller would: connects to the device with the IDs given on the command
    /// line, asks for its firmware version, prints each input report, then disconnects.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Example VID PID   (e.g. Example 0x0483 0x5750)");
                return 2;
            }
            UsbHidComm usbHidComm = new UsbHidComm();
            usbHidComm.Vendor_ID = args[0];
            usbHidComm.Product_ID = args[1];
            usbHidComm.OnSpecifiedDeviceArrived += delegate { Console.WriteLine("arrived"); };
            usbHidComm.OnSpecifiedDeviceRemoved += delegate { Console.WriteLine("removed"); };
            bool blGotReport = false;
            usbHidComm.OnDataRecieved += delegate (object sender, DataRecievedEventArgs e)
            {
                blGotReport = true;
                // Byte 0 is the report ID; the swipe's text follows, padded with zeros.
                Console.WriteLine("data: " + Encoding.ASCII.GetString(e.data, 1, e.data.Length - 1).TrimEnd('\0'));
            };
            // Without the device, the removal has been printed and there is nothing more to do.
            if (usbHidComm.ReCreateSpecifedUsbPort())
            {
                SpecifiedHidUsbDevice oUsb = usbHidComm.SpecifiedUsbhid;
                // The firmware-version query; the answer holds the length at byte 3 and the text from byte 4.
                if (oUsb.SetFeature(new byte[] { 0x00, 0x91 }))
                {
                    byte[] arrbAnswer = oUsb.GetFeature();
                    Console.WriteLine("firmware: " + Encoding.ASCII.GetString(arrbAnswer, 4, arrbAnswer[3]));
                }
                do
                {
                    blGotReport = false;
                    oUsb.ReadData();
                } while (blGotReport);
                oUsb.DisabledDevice();
            }
            return 0;
        }
    }
}
