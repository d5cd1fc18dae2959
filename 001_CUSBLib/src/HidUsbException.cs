using System;

namespace CUSBLib
{
    /// <summary>
    /// Hid Usb 异常类
    /// </summary>
    class HidUsbException : ApplicationException
    {
        public HidUsbException(string msg) : base(msg)
        {
        }
        /// <summary>
        /// 获取最后一次操作的错误码
        /// </summary>
        /// <param name="msg">
        /// 错误信息
        /// </param>
        /// <returns>
        /// Exception 对象
        /// </returns>
        public static HidUsbException LastWinErrorException(string msg)
        {
            // Must run before any other platform call overwrites the last error; the code prints
            // as eight hex digits, e.g. 5 as 00000005.
            return new HidUsbException
                   (
                   String.Format
                   (
                   "Msg:{0} WinEr:{1:X8}", msg, System.Runtime.InteropServices.Marshal.GetLastWin32Error()
                   )
                   );
        }

    }
}
