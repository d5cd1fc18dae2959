/*
 * Exercises UsbHidComm and the SpecifiedHidUsbDevice it builds, with HIDSTUB_DEVICE deciding
 * whether the reader is on the bus and HIDSTUB_INPUT naming its waiting input reports. The
 * constructor sets the IDs and hooks the arrival and removal events to two counters that the
 * assertions read. Each test first creates or connects through UsbHidComm, then drives the device
 * with SetFeature, GetFeature, ReadData, FindUsbDevice or DisabledDevice, and checks ConnectStatus
 * and the event counts. Dispose closes any device left open and removes both variables.
 */
using System;
using System.IO;
using System.Text;
using CUSBLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The library's jobs L1 to L6, run against the stand-in reader in stubs/.
    /// </summary>
    public class CUSBLibTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so the component and both counters
        /// start fresh each time.
        /// </summary>
        private readonly UsbHidComm m_UsbHidComm = new UsbHidComm();
        /// <summary>
        /// Counts of arrival and removal events, which show which event each call raised.
        /// </summary>
        private int m_iArrived, m_iRemoved;

        public CUSBLibTests()
        {
            // Removing the variable makes the reader present unless a test sets it to "none".
            Environment.SetEnvironmentVariable("HIDSTUB_DEVICE", null);
            m_UsbHidComm.Vendor_ID = "0x0483";
            m_UsbHidComm.Product_ID = "0x5750";
            m_UsbHidComm.OnSpecifiedDeviceArrived += delegate { m_iArrived++; };
            m_UsbHidComm.OnSpecifiedDeviceRemoved += delegate { m_iRemoved++; };
        }

        public void Dispose()
        {
            // SpecifiedUsbhid stays null when no port was created, as in the empty-ID test, so it
            // is checked before closing.
            if (m_UsbHidComm.SpecifiedUsbhid != null)
            {
                m_UsbHidComm.SpecifiedUsbhid.DisabledDevice();
            }
            Environment.SetEnvironmentVariable("HIDSTUB_DEVICE", null);
            Environment.SetEnvironmentVariable("HIDSTUB_INPUT", null);
        }

        [Fact]
        public void L1_ConnectOpensTheDeviceWithItsReportLengths()
        {
            // ReCreateSpecifedUsbPort both builds and opens the device: it returns true, raises
            // one arrival and reads the report lengths.
            Assert.True(m_UsbHidComm.ReCreateSpecifedUsbPort());
            Assert.Equal(1, m_iArrived);
            Assert.Equal(0, m_iRemoved);
            SpecifiedHidUsbDevice oUsb = m_UsbHidComm.SpecifiedUsbhid;
            Assert.True(oUsb.ConnectStatus);
            Assert.Equal(65, oUsb.InputReportLength);
            Assert.Equal(65, oUsb.OutputReportLength);
            // GetFeature later returns 133 bytes, one more than this length.
            Assert.Equal(132, oUsb.FeatureReportLength);
        }

        [Fact]
        public void L1_ConnectWithoutTheDeviceRaisesRemoval()
        {
            // With the reader absent, the device object is still built but stays closed, and
            // removal is raised instead of arrival.
            Environment.SetEnvironmentVariable("HIDSTUB_DEVICE", "none");
            Assert.False(m_UsbHidComm.ReCreateSpecifedUsbPort());
            Assert.Equal(0, m_iArrived);
            Assert.Equal(1, m_iRemoved);
            Assert.False(m_UsbHidComm.SpecifiedUsbhid.ConnectStatus);
        }

        [Fact]
        public void L1_ConnectWithAnEmptyIdCreatesNothing()
        {
            // An empty ID makes ReCreateSpecifedUsbPort return false without building a device or
            // raising an event, while CreateSpecifedUsbPort throws instead.
            m_UsbHidComm.Product_ID = "";
            Assert.False(m_UsbHidComm.ReCreateSpecifedUsbPort());
            Assert.Null(m_UsbHidComm.SpecifiedUsbhid);
            Assert.Equal(0, m_iArrived + m_iRemoved);
        }

        [Fact]
        public void L2_CreateThenEnableThenSwitchToOtherIds()
        {
            // CreateSpecifedUsbPort only builds the device; it stays closed until EnabledDevice
            // opens it.
            Assert.True(m_UsbHidComm.CreateSpecifedUsbPort());
            SpecifiedHidUsbDevice oUsb = m_UsbHidComm.SpecifiedUsbhid;
            Assert.False(oUsb.ConnectStatus);
            Assert.True(oUsb.EnabledDevice());

            // The same IDs keep the existing object and its open connection.
            Assert.True(m_UsbHidComm.CreateOtherSpecifedUsbPort("0x0483", "0x5750"));
            Assert.Same(oUsb, m_UsbHidComm.SpecifiedUsbhid);
            Assert.True(oUsb.ConnectStatus);

            // New IDs replace the object and close the old one; no reader answers to 0x5751, so
            // enabling fails, and the ID is stored upper-cased as 0X5751.
            Assert.True(m_UsbHidComm.CreateOtherSpecifedUsbPort("0x0483", "0x5751"));
            Assert.NotSame(oUsb, m_UsbHidComm.SpecifiedUsbhid);
            Assert.False(oUsb.ConnectStatus);
            Assert.False(m_UsbHidComm.SpecifiedUsbhid.EnabledDevice());
            Assert.Equal("0X5751", m_UsbHidComm.Product_ID);
        }

        [Fact]
        public void L2_CreateWithAnEmptyIdThrows()
        {
            m_UsbHidComm.Vendor_ID = "";
            Assert.Throws<ApplicationException>(() => m_UsbHidComm.CreateSpecifedUsbPort());
            Assert.Throws<ApplicationException>(() => m_UsbHidComm.CreateOtherSpecifedUsbPort("0x0483", ""));
        }

        [Fact]
        public void L3_SetFeatureSendsAQueryAndGetFeatureReadsTheAnswer()
        {
            m_UsbHidComm.ReCreateSpecifedUsbPort();
            SpecifiedHidUsbDevice oUsb = m_UsbHidComm.SpecifiedUsbhid;
            // Byte 0 is the report ID 0, byte 1 the query code.
            Assert.True(oUsb.SetFeature(new byte[] { 0x00, 0x91 }));
            byte[] arrbAnswer = oUsb.GetFeature();
            Assert.Equal(133, arrbAnswer.Length);
            // Byte 1 of the answer is 0x11, byte 3 the string length, and the ASCII string starts
            // at byte 4.
            Assert.Equal(0x11, arrbAnswer[1]);
            Assert.Equal("STUB-MSR 1.00", Encoding.ASCII.GetString(arrbAnswer, 4, arrbAnswer[3]));
        }

        [Fact]
        public void L3_ARefusedFeatureReportKeepsTheDeviceOpen()
        {
            m_UsbHidComm.ReCreateSpecifedUsbPort();
            SpecifiedHidUsbDevice oUsb = m_UsbHidComm.SpecifiedUsbhid;
            // A refused code gives false but leaves the device open with no removal, unlike the
            // next test where the reader has gone.
            Assert.False(oUsb.SetFeature(new byte[] { 0x00, 0x7F }));
            Assert.True(oUsb.ConnectStatus);
            Assert.Equal(0, m_iRemoved);
        }

        [Fact]
        public void L3_AFeatureReportToADeviceGoneFromTheBusClosesIt()
        {
            m_UsbHidComm.ReCreateSpecifedUsbPort();
            SpecifiedHidUsbDevice oUsb = m_UsbHidComm.SpecifiedUsbhid;
            Environment.SetEnvironmentVariable("HIDSTUB_DEVICE", "none");
            // Once the reader is gone, the failing SetFeature closes the device and raises removal
            // once.
            Assert.False(oUsb.SetFeature(new byte[] { 0x00, 0x91 }));
            Assert.False(oUsb.ConnectStatus);
            Assert.Equal(1, m_iRemoved);
        }

        [Fact]
        public void L4_ReadDataRaisesOneEventPerWaitingReport()
        {
            string sPath = Path.GetTempFileName();
            File.WriteAllText(sPath, "%B4111111111111111^CARD/TEST^2912?\n");
            Environment.SetEnvironmentVariable("HIDSTUB_INPUT", sPath);
            byte[] arrbReceived = null;
            int iEvents = 0;
            // Each event overwrites arrbReceived, so it holds the last report while iEvents counts
            // them.
            m_UsbHidComm.OnDataRecieved += delegate (object sender, DataRecievedEventArgs e)
            {
                arrbReceived = e.data;
                iEvents++;
            };
            m_UsbHidComm.ReCreateSpecifedUsbPort();
            SpecifiedHidUsbDevice oUsb = m_UsbHidComm.SpecifiedUsbhid;

            oUsb.ReadData();
            Assert.Equal(1, iEvents);
            // The 65-byte report starts with report ID 0; its 64 data bytes hold the line, padded
            // with zeros that TrimEnd drops.
            Assert.Equal(0, arrbReceived[0]);
            Assert.Equal("%B4111111111111111^CARD/TEST^2912?", Encoding.ASCII.GetString(arrbReceived, 1, 64).TrimEnd('\0'));

            // With no report left, ReadData raises nothing and does not close the device.
            oUsb.ReadData();
            Assert.Equal(1, iEvents);
            Assert.True(oUsb.ConnectStatus);

            // Enabled again after a disable, the same device still reads.
            oUsb.DisabledDevice();
            Assert.True(oUsb.EnabledDevice());
            // A line appended after re-enabling becomes the next waiting report, raising the
            // second event.
            File.AppendAllText(sPath, ";4111=29?\n");
            oUsb.ReadData();
            Assert.Equal(2, iEvents);
            Assert.True(oUsb.ConnectStatus);
            File.Delete(sPath);
        }

        [Fact]
        public void L5_FindUsbDeviceOpensNothing()
        {
            m_UsbHidComm.CreateSpecifedUsbPort();
            SpecifiedHidUsbDevice oUsb = m_UsbHidComm.SpecifiedUsbhid;
            // Only a matching vendor and product pair gives true; another product or a zero vendor
            // gives false, and none of these calls opens the device or raises events.
            Assert.True(oUsb.FindUsbDevice(0x0483, 0x5750));
            Assert.False(oUsb.FindUsbDevice(0x0483, 0x5751));
            Assert.False(oUsb.FindUsbDevice(0, 0x5750));
            Assert.False(oUsb.ConnectStatus);
            Assert.Equal(0, m_iArrived + m_iRemoved);
        }

        [Fact]
        public void L6_DisableAndDisposeCloseTheDeviceAndRaiseRemoval()
        {
            m_UsbHidComm.ReCreateSpecifedUsbPort();
            SpecifiedHidUsbDevice oUsb = m_UsbHidComm.SpecifiedUsbhid;
            // Disabling closes the device, zeroes the feature length and raises removal, after
            // which SetFeature fails.
            Assert.True(oUsb.DisabledDevice());
            Assert.False(oUsb.ConnectStatus);
            Assert.Equal(0, oUsb.FeatureReportLength);
            Assert.Equal(1, m_iRemoved);
            Assert.False(oUsb.SetFeature(new byte[] { 0x00, 0x91 }));

            m_UsbHidComm.ReCreateSpecifedUsbPort();
            // Disposing the device itself also raises removal, bringing the count to 2.
            m_UsbHidComm.SpecifiedUsbhid.Dispose();
            Assert.False(m_UsbHidComm.SpecifiedUsbhid.ConnectStatus);
            Assert.Equal(2, m_iRemoved);

            // Disposing the component closes its device.
            m_UsbHidComm.ReCreateSpecifedUsbPort();
            oUsb = m_UsbHidComm.SpecifiedUsbhid;
            // The component also drops its reference, so SpecifiedUsbhid becomes null.
            m_UsbHidComm.Dispose();
            Assert.False(oUsb.ConnectStatus);
            Assert.Null(m_UsbHidComm.SpecifiedUsbhid);
        }

        /// <summary>
        /// 0x0483 and 0x5750 are 1155 and 22352 in decimal, so the first two rows find the reader;
        /// "0483" without a prefix is decimal 483, finds nothing and raises removal; a zero vendor
        /// searches nothing and raises neither event.
        /// </summary>
        [Theory]
        [InlineData("0x0483", "0x5750", 1, 0)]
        [InlineData("1155", "22352", 1, 0)]
        [InlineData("0483", "5750", 0, 1)]
        [InlineData("0", "0x5750", 0, 0)]
        public void IdsAreHexWithTheirPrefixAndDecimalWithoutAndZeroSearchesNothing(string sVID, string sPID, int iArrived, int iRemoved)
        {
            m_UsbHidComm.Vendor_ID = sVID;
            m_UsbHidComm.Product_ID = sPID;
            Assert.Equal(iArrived == 1, m_UsbHidComm.ReCreateSpecifedUsbPort());
            Assert.Equal(iArrived, m_iArrived);
            Assert.Equal(iRemoved, m_iRemoved);
        }
    }
}
