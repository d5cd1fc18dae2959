using System;

namespace CUSBLib
{
    /// <summary>
    /// 描述:
    ///     特定设备的SetFeature报表
    /// </summary>
    public class SpecifiedSetFeature : SetFeatureReport
    {
        public SpecifiedSetFeature(CHidUsb oDev)
            : base(oDev)
        {
        }

        /// <summary>
        /// 将命令放入报表
        /// </summary>
        /// <param name="data">
        /// 命令数据
        /// </param>
        public Boolean SendFeature(Byte[] data)
        {
            return SendFeature(data, data.Length);
        }

        /// <summary>
        /// 将命令的前iLength个字节从第0字节放入报表，其余字节清零
        /// </summary>
        /// <returns>
        /// false:命令放不下
        /// true :成功
        /// </returns>
        public Boolean SendFeature(Byte[] data, int iLength)
        {
            if (iLength > BufferLength)
            {
                return false;
            }
            Array.Clear(Buffer, 0, BufferLength);
            Array.Copy(data, Buffer, iLength);
            return true;
        }
    }

    /// <summary>
    /// 描述:
    ///     特定设备的GetFeature报表
    /// </summary>
    public class SpecifiedGetFeature : GetFeatureReport
    {
        public SpecifiedGetFeature(CHidUsb oDev)
            : base(oDev)
        {
        }

        /// <summary>
        /// 报表数据(第0字节为报表ID)
        /// </summary>
        public Byte[] Data
        {
            get
            {
                return Buffer;
            }
        }

        public override void ProcessData()
        {
        }
    }

    /// <summary>
    /// 描述:
    ///     特定设备的输入报表
    /// </summary>
    public class SpecifiedInputReport : InputReport
    {
        public SpecifiedInputReport(CHidUsb oDev)
            : base(oDev)
        {
        }

        /// <summary>
        /// 报表数据(第0字节为报表ID)
        /// </summary>
        public Byte[] Data
        {
            get
            {
                return Buffer;
            }
        }

        public override void ProcessData()
        {
        }
    }
}
