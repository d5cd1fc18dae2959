using System;

namespace CUSBLib
{
    /// <summary>
    /// 描述:
    ///     USB hid outreport基类
    /// </summary>
    public abstract class OutputReport : Report
    {
        public OutputReport(CHidUsb oDev)
            : base(oDev)
        {
            // Sized from the open device; the length is zero before connecting and after close.
            base.SetBuffer ( new Byte[oDev.OutputReportLength] );
        }
    }
}
