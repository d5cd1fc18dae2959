using System;

namespace CUSBLib
{
    // Declare the delegate (if using non-generic pattern).
    /// <summary>
    /// USB设备接收数据事件处理委派
    /// </summary>
    /// <param name="sender">
    /// 调用者
    /// </param>
    /// <param name="args">
    /// 接收数据
    /// </param>
    public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);

    // Declare the delegate (if using non-generic pattern).
    /// <summary>
    /// USB设备发送数据事件处理委派
    /// </summary>
    /// <param name="sender">
    /// 调用者
    /// </param>
    /// <param name="args">
    /// 发送数据
    /// </param>
    public delegate void DataSendEventHandler(object sender, DataSendEventArgs args);

    /// <summary>
    /// USB HID 设备类
    /// </summary>
    public class SpecifiedHidUsbDevice : CHidUsb
    {
        /// <summary>
        /// 数据接收事件
        /// </summary>
        public event DataRecievedEventHandler DataReceive;
        /// <summary>
        /// 数据发送事件
        /// </summary>
        public event DataSendEventHandler DataSend;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="sVID">
        /// 厂商VID
        /// </param>
        /// <param name="sPID">
        /// 厂商PID
        /// </param>
        public SpecifiedHidUsbDevice(String sVID, String sPID)
            : base(sVID, sPID)
        {
        }

        /// <summary>
        /// 发送一个独立报表数据
        /// </summary>
        /// <param name="data">
        /// be send data
        /// </param>
        /// <returns>
        /// false:fail 
        /// true :success
        /// </returns>
        public Boolean SetFeature(Byte[] data)
        {
            /// 构造Feature报表
            SpecifiedSetFeature featReport = new SpecifiedSetFeature(this);
            /// 将要发送的数据放入到Feature报表
            featReport.SendFeature(data);
            // Building the report stays outside the try, so its exceptions reach the caller.
            try
            {
                /// 调用报表发送函数
                return this.HidSetFeature(featReport);
            }
            catch (HidUsbException)
            {

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            // A HidUsbException is swallowed silently and others are printed; both end as false,
            // and a HidUsbException from HidSetFeature comes after the device was closed.
            return false;
        }

        /// <summary>
        /// 获得消息引用
        /// </summary>
        /// <returns>
        /// success else = null
        /// </returns>
        public Byte[] GetFeature()
        {
            // The cast holds because CreateGetFeatureReport returns SpecifiedGetFeature. Unlike
            // SetFeature, exceptions from HidGetFeature are not caught here.
            SpecifiedGetFeature myReport = (SpecifiedGetFeature)this.HidGetFeature();
            if (myReport != null)
            {
                return myReport.Data;
            }
            return null;
        }

        /// <summary>
        /// 从设备缓冲区中读取数据
        /// </summary>
        public void ReadData()
        {
            // Read closes the device before rethrowing, so a failed read shows only through
            // disconnect events and ConnectStatus.
            try
            {
                /// 调用数据读取函数
                this.Read();
            }
            catch (HidUsbException)
            {

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// 处理USB设备输入数据，通过数据接收事件方式通知应用层
        /// </summary>
        /// <param name="oInRep">
        /// Usb设备输入数据引用
        /// </param>
        protected override void HandleDataReceived(InputReport oInRep)
        {
            // With no subscribers the report is still built, then dropped.
            if (this.DataReceive != null)
            {
                // The cast holds because CreateInputReport returns SpecifiedInputReport.
                SpecifiedInputReport speInReport = (SpecifiedInputReport)oInRep;
                /// 通知应用程序数据到达
                this.DataReceive(this, new DataRecievedEventArgs(speInReport.Data));
            }
        }

        /// <summary>
        /// 创建一个输入报表
        /// </summary>
        public override InputReport CreateInputReport()
        {
            return new SpecifiedInputReport(this);
        }


        public override GetFeatureReport CreateGetFeatureReport()
        {
            return new SpecifiedGetFeature(this);
        }

        protected override void Dispose(Boolean bDisposing)
        {
            base.Dispose(bDisposing);
        }
    }
}
