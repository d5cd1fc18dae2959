using System;

namespace CUSBLib
{
    /// <summary>
    /// 描述:
    ///     USB hid report 基类
    /// </summary>
    public abstract class Report
    {
        /// <summary>
        /// report数据存放buffer
        /// </summary>
        private Byte[] m_arrBuffer;
        /// <summary>
        /// report buffer长度
        /// </summary>
        private int m_iLength;

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="oDev">
        ///  USB hid设备实例
        /// </param>
        public Report(CHidUsb oDev)
        {
            
        }

        ~Report()
        {
            m_arrBuffer = null;
        }

        /// <summary>
        /// 将外部提供的数据作为report buffer.
        /// 同时初始化report buffer的长度
        /// </summary>
        /// <param name="arrBuffer">
        /// 数据缓冲区
        /// </param>
        public void SetBuffer(Byte[] arrBuffer)
        {
            // The length is recorded once, from the array given here; a null array throws
            // NullReferenceException on the next line.
            m_arrBuffer = arrBuffer;
            m_iLength = m_arrBuffer.Length;
        }

        /// <summary>
        /// report buffer属性
        /// </summary>
        public Byte[] Buffer
        {
            get
            {
                return m_arrBuffer;
            }
            // Assigning here keeps BufferLength from the last SetBuffer call, so an array of
            // another size leaves Buffer and BufferLength out of step.
            set
            {
                m_arrBuffer = value;
            }
        }

        /// <summary>
        /// report buffer长度属性(只读)
        /// </summary>
        public int BufferLength
        {
            get
            {
                return m_iLength;
            }
        }
    }

    /// <summary>
    /// 描述:
    ///     USB hid inputreport基类
    /// </summary>
    public abstract class InputReport : Report
    {
        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="oDev">
        /// 设备
        /// </param>
        public InputReport(CHidUsb oDev)
            : base(oDev)
        {
        }

        /// <summary>
        /// set inputreport数据
        /// </summary>
        /// <param name="arrData">
        /// be set data
        /// </param>
        public void SetData(Byte[] arrData)
        {
            // ProcessData runs after the buffer is replaced, so it always sees the new data; the
            // array is kept, not copied.
            SetBuffer(arrData);
            ProcessData();
        }

        /// <summary>
        /// 对inputreport buffer里的数据作进一步处理
        /// 用户自己实现此方法
        /// </summary>
        public abstract void ProcessData();
    }

    /// <summary>
    /// 描述:
    ///     USB hid SetFeature 报告基类
    /// </summary>
    public abstract class SetFeatureReport : Report
    {
        public SetFeatureReport(CHidUsb oDev)
            : base(oDev)
        {
            // HidSetFeature sends only when BufferLength equals FeatureReportLength, so build this
            // after the device is connected.
            base.SetBuffer(new Byte[oDev.FeatureReportLength]);
        }
    }

    /// <summary>
    /// 描述：
    ///     USB Hid GetFeatrue 报告基类
    /// </summary>
    public abstract class GetFeatureReport : Report
    {
        /// <summary>
        /// No buffer is allocated here; HidGetFeature fills one and hands it over through SetData.
        /// </summary>
        public GetFeatureReport(CHidUsb oDev)
            : base(oDev)
        {
        }

        /// <summary>
        /// 设置GetFeature数据
        /// </summary>
        /// <param name="arrData">
        /// 数据源
        /// </param>
        public void SetData(Byte[] arrData)
        {
            SetBuffer(arrData);
            ProcessData();
        }

        /// <summary>
        /// 对inputreport buffer里的数据作进一步处理
        /// 用户自己实现此方法
        /// </summary>
        public abstract void ProcessData();
    }
}
