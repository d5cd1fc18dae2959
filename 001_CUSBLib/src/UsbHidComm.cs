/*
 * Wraps one SpecifiedHidUsbDevice as a designer Component. Vendor and product ID strings are
 * stored upper-cased. The Create methods build a device from them and hook its four events to
 * private handlers, which raise them again as this component's own events. Replacing or disposing
 * the device unhooks those handlers first, so the disconnect the old device raises while being
 * disposed does not reach OnSpecifiedDeviceRemoved. Arrival and removal are raised with this
 * component as sender, while data events keep the device as sender.
 */
using System;
using System.ComponentModel;

namespace CUSBLib
{
    /// <summary>
    /// 描述:
    ///     USB HidComm 通讯类
    /// </summary>
    public class UsbHidComm : Component
    {
        /// <summary>
        /// 产品ID
        /// </summary>
        private String m_sProductID = String.Empty;

        /// <summary>
        /// 厂商ID
        /// </summary>
        private String m_sVendorID = String.Empty;

        /// <summary>
        /// 本地USB设备实例
        /// </summary>
        private SpecifiedHidUsbDevice m_SpecifiedDevice = null;

        /// <summary>
        /// Created by InitializeComponent and disposed together with this component.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// 设备连接到总线上事件
        /// </summary>
        public event EventHandler OnSpecifiedDeviceArrived;

        /// <summary>
        /// 设备没有连接到总线上事件
        /// </summary>
        public event EventHandler OnSpecifiedDeviceRemoved;

        /// <summary>
        /// 数据接收事件
        /// </summary>
        public event DataRecievedEventHandler OnDataRecieved;

        /// <summary>
        /// 数据发送事件
        /// </summary>
        public event EventHandler OnDataSend;

        /// <summary>
        /// 构造
        /// </summary>
        public UsbHidComm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="container">
        /// 组件容器
        /// </param>
        public UsbHidComm(IContainer container)
        {
            // Adding this component to the container lets the container dispose it along with
            // itself.
            container.Add(this);
            InitializeComponent();
        }


        /// <summary>
        /// 描述：
        ///     产品ID属性
        /// </summary>
        public String Product_ID
        {
            get
            {
                return m_sProductID;
            }
            set
            {
                // An empty string stays empty, and any other value is upper-cased, e.g. "0x0010"
                // becomes "0X0010", which StrTransNum still reads as hex. A null value throws from
                // ToUpper.
                if (value == string.Empty)
                {
                    this.m_sProductID = string.Empty;
                }
                else
                    m_sProductID = value.ToUpper();
            }
        }

        /// <summary>
        /// 描述：
        ///     厂商ID属性
        /// </summary>
        public String Vendor_ID
        {
            get
            {
                return m_sVendorID;
            }
            set
            {
                if (value == string.Empty)
                {
                    this.m_sVendorID = string.Empty;
                }
                else
                    m_sVendorID = value.ToUpper();
            }
        }

        /// <summary>
        /// 描述：
        ///     获得本地USB设备实例
        /// </summary>
        public SpecifiedHidUsbDevice SpecifiedUsbhid
        {
            get
            {
                return m_SpecifiedDevice;
            }
        }


        /// <summary>
        /// 创建特定USB设备
        /// </summary>
        public Boolean ReCreateSpecifedUsbPort()
        {
            if (m_sVendorID == string.Empty)
            {
                return false;
            }
            // The IDs are kept in locals because tearing down the old device clears the fields.
            String sKeepVendorID = m_sVendorID;
            if (m_sProductID == string.Empty)
            {
                return false;
            }
            String sKeepProductID = m_sProductID;
            if (this.m_SpecifiedDevice != null)
            {
                // Removing a new delegate instance works because delegates compare equal by target
                // and method. The handlers go before Dispose, so the disconnect that Dispose
                // raises through CloseDevice never reaches OnSpecifiedDeviceRemoved.
                this.m_SpecifiedDevice.DataReceive -= new DataRecievedEventHandler(this.DataRecieved);
                this.m_SpecifiedDevice.DataSend -= new DataSendEventHandler(this.DataSend);
                this.m_SpecifiedDevice.OnDeviceConnect -= new EventHandler(this.DeviceArrived);
                this.m_SpecifiedDevice.OnDeviceDisconnect -= new EventHandler(this.DeviceRemoved);
                this.m_SpecifiedDevice.Dispose();
                this.m_SpecifiedDevice = null;
                this.m_sProductID = string.Empty;
                this.m_sVendorID = string.Empty;
            }
            if (this.m_SpecifiedDevice == null)
            {
                m_sVendorID = sKeepVendorID;
                m_sProductID = sKeepProductID;
                this.m_SpecifiedDevice = new SpecifiedHidUsbDevice(m_sVendorID, m_sProductID);
                this.m_SpecifiedDevice.DataReceive += new DataRecievedEventHandler(this.DataRecieved);
                this.m_SpecifiedDevice.DataSend += new DataSendEventHandler(this.DataSend);
                this.m_SpecifiedDevice.OnDeviceConnect += new EventHandler(this.DeviceArrived);
                this.m_SpecifiedDevice.OnDeviceDisconnect += new EventHandler(this.DeviceRemoved);
                // Unlike the other Create methods, this one also connects. Success raises
                // OnSpecifiedDeviceArrived through DeviceArrived before the result is returned,
                // and failure raises OnSpecifiedDeviceRemoved.
                return this.m_SpecifiedDevice.EnabledDevice();
            }
            return false;
        }

        /// <summary>
        /// 创建特定USB设备
        /// </summary>
        public Boolean CreateSpecifedUsbPort()
        {
            // An existing device is kept as it is, even if the ID properties have changed since it
            // was made. A new device is created but not connected, so
            // SpecifiedUsbhid.EnabledDevice must be called next.
            if (this.m_SpecifiedDevice == null)
            {
                /// 条件检查
                if (m_sVendorID == String.Empty)
                {
                    throw new ApplicationException("Vendor ID is empty.");
                }
                if (m_sProductID == String.Empty)
                {
                    throw new ApplicationException("Prodect ID is empty.");
                }
                this.m_SpecifiedDevice = new SpecifiedHidUsbDevice(m_sVendorID, m_sProductID);
                this.m_SpecifiedDevice.DataReceive += new DataRecievedEventHandler(this.DataRecieved);
                this.m_SpecifiedDevice.DataSend += new DataSendEventHandler(this.DataSend);
                this.m_SpecifiedDevice.OnDeviceConnect += new EventHandler(this.DeviceArrived);
                this.m_SpecifiedDevice.OnDeviceDisconnect += new EventHandler(this.DeviceRemoved);
            }
            // The method returns true whenever it does not throw.
            if(this.m_SpecifiedDevice != null)
            {
                return true;
            }
            return false;
        }

        public Boolean CreateOtherSpecifedUsbPort(String sVID, String sPID)
        {
            if (sVID == String.Empty)
            {
                throw new ApplicationException("Vendor ID is empty.");
            }
            if (sPID == String.Empty)
            {
                throw new ApplicationException("Prodect ID is empty.");
            }
            // Upper-casing matches the form the ID properties store, so "0x0abc" and "0X0ABC"
            // count as the same ID below.
            sPID = sPID.ToUpper();
            sVID = sVID.ToUpper();
            if (this.m_SpecifiedDevice != null)
            {
                // The comparison is on strings, so "0x0010" and "16" count as different IDs and
                // cause a new device, although both parse to 16.
                if (m_sProductID.Equals(sPID))
                {
                    if (m_sVendorID.Equals(sVID))
                    {
                        // Matching IDs keep the existing device and its connection untouched.
                        return true;
                    }
                }
                this.m_SpecifiedDevice.DataReceive -= new DataRecievedEventHandler(this.DataRecieved);
                this.m_SpecifiedDevice.DataSend -= new DataSendEventHandler(this.DataSend);
                this.m_SpecifiedDevice.OnDeviceConnect -= new EventHandler(this.DeviceArrived);
                this.m_SpecifiedDevice.OnDeviceDisconnect -= new EventHandler(this.DeviceRemoved);
                this.m_SpecifiedDevice.Dispose();
                this.m_SpecifiedDevice = null;
                this.m_sProductID = String.Empty;
                this.m_sVendorID = String.Empty;
            }
            if (this.m_SpecifiedDevice == null)
            {
                this.m_SpecifiedDevice = new SpecifiedHidUsbDevice(sVID, sPID);
                this.m_SpecifiedDevice.DataReceive += new DataRecievedEventHandler(this.DataRecieved);
                this.m_SpecifiedDevice.DataSend += new DataSendEventHandler(this.DataSend);
                this.m_SpecifiedDevice.OnDeviceConnect += new EventHandler(this.DeviceArrived);
                this.m_SpecifiedDevice.OnDeviceDisconnect += new EventHandler(this.DeviceRemoved);
                // The fields take the new IDs only once the new device exists. That device is not
                // connected yet.
                this.m_sProductID = sPID;
                this.m_sVendorID = sVID;
                return true;
            }
            return false;
        }


        /// <summary>
        /// 调用用户实现的接收数据处理业务
        /// </summary>
        /// <param name="sender">
        /// 调用事件者
        /// </param>
        /// <param name="args">
        /// 参数列表
        /// </param>
        private void DataRecieved(object sender, DataRecievedEventArgs args)
        {
            if (this.OnDataRecieved != null)
            {
                /// 步骤1：获取事件的方法
                DataRecievedEventHandler deh = OnDataRecieved;
                // Copying the delegate to a local first keeps the call from hitting null if the
                // last subscriber leaves between the check and the call.
                deh(sender, args);
            }
        }

        /// <summary>
        /// 调用用户实现的发送数据处理业务
        /// </summary>
        /// <param name="sender">
        /// 调用事件者
        /// </param>
        /// <param name="args">
        /// 参数列表
        /// </param>
        private void DataSend(object sender, DataSendEventArgs args)
        {
            // The DataSendEventArgs is passed on through a plain EventHandler, so subscribers must
            // cast args to reach the data.
            if (this.OnDataSend != null)
            {
                /// 步骤1：获取事件的方法
                EventHandler deh = OnDataSend;
                /// 通知挂接事件的方法
                deh(sender, args);
            }
        }

        /// <summary>
        /// 调用用户实现的设备到达业务
        /// </summary>
        /// <param name="sender">
        /// 调用事件者
        /// </param>
        /// <param name="args">
        /// 参数列表
        /// </param>
        private void DeviceArrived(object sender, EventArgs args)
        {
            // The sender becomes this component instead of the device, unlike in the data events.
            if (this.OnSpecifiedDeviceArrived != null)
            {
                /// 步骤1：获取事件的方法
                EventHandler deh = OnSpecifiedDeviceArrived;
                /// 通知挂接事件的方法
                deh(this, args);
            }
        }

        /// <summary>
        /// 调用用户实现的设备离开业务
        /// </summary>
        /// <param name="sender">
        /// 调用事件者
        /// </param>
        /// <param name="args">
        /// 参数列表
        /// </param>
        private void DeviceRemoved(object sender, EventArgs args)
        {
            if (this.OnSpecifiedDeviceRemoved != null)
            {
                /// 步骤1：获取事件的方法
                EventHandler deh = OnSpecifiedDeviceRemoved;
                /// 通知挂接事件的方法
                deh(this, args);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The device goes with the component; its handlers are removed first, as when it is
            // created again.
            if (disposing && (this.m_SpecifiedDevice != null))
            {
                this.m_SpecifiedDevice.DataReceive -= new DataRecievedEventHandler(this.DataRecieved);
                this.m_SpecifiedDevice.DataSend -= new DataSendEventHandler(this.DataSend);
                this.m_SpecifiedDevice.OnDeviceConnect -= new EventHandler(this.DeviceArrived);
                this.m_SpecifiedDevice.OnDeviceDisconnect -= new EventHandler(this.DeviceRemoved);
                this.m_SpecifiedDevice.Dispose();
                this.m_SpecifiedDevice = null;
            }
            base.Dispose(disposing);
        }

        #region private method
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion private method
    }

    /// <summary>
    /// USB设备数据事件参数类
    /// </summary>
    public class DataRecievedEventArgs : EventArgs
    {
        /// <summary>
        /// The constructor stores the array it is given rather than a copy, so later changes to
        /// that array show through data.
        /// </summary>
        public readonly byte[] data;
        public DataRecievedEventArgs(byte[] data)
        {
            this.data = data;
        }
    }

    /// <summary>
    /// USB设备数据事件参数类
    /// </summary>
    public class DataSendEventArgs : EventArgs
    {
        public readonly byte[] data;
        public DataSendEventArgs(byte[] data)
        {
            this.data = data;
        }
    }
}
