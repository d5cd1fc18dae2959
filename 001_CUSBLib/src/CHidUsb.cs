/*
 * Finds, opens and drives one HID device chosen by vendor and product ID, using SetupAPI
 * enumeration, hid.dll calls and overlapped ReadFile/WriteFile. The constructor only parses the ID
 * strings. EnabledDevice walks the present HID interfaces, takes the first whose path holds
 * "vid_xxxx&pid_xxxx", opens a handle and reads the three report lengths from its capabilities.
 * Read, Write and the feature calls then share that handle and one overlapped structure, so they
 * must not run at once. Subclasses supply report objects and get data through the virtual Create
 * and Handle methods. Many failure paths end in CloseDevice, which resets all state and raises
 * OnDeviceDisconnect.
 */
using System;
using System.Runtime.InteropServices;



namespace CUSBLib
{
    /// <summary>
    /// HID Usb control Class
    /// </summary>
    public class CHidUsb:IDisposable
    {
        #region 变量定义
        /// <summary>
        /// 设备厂商ID
        /// </summary>
        private UInt32 m_VID;
        /// <summary>
        /// 设备厂商产品ID
        /// </summary>
        private UInt32 m_PID;
        /// <summary>
        /// 设备路径
        /// </summary>
        private String m_DevicePath;
        /// <summary>
        /// 连接状态
        /// </summary>
        private Boolean m_connectState;
        /// <summary>
        /// USB句柄
        /// </summary>
        private IntPtr m_ihHidDev;
        /// <summary>
        /// USB InputReport长度
        /// </summary>
        private int m_iInputReportLength;
        /// <summary>
        /// USB OutputReport长度
        /// </summary>
        private int m_iOutputReportLength;
        /// <summary>
        /// USB FeatureReport长度
        /// </summary>
        private int m_iFeatureReportLength;
        /// <summary>
        /// 异步FILE(USB)结构
        /// </summary>
        private CApiDeclare.OVERLAPPED m_Overlapped;
        /// <summary>
        /// USB 设备断开事件
        /// </summary>
        public event System.EventHandler OnDeviceDisconnect;
        /// <summary>
        /// USB 设备连接事件
        /// </summary>
        public event System.EventHandler OnDeviceConnect;
        #endregion 变量定义
        #region 实现IDisposable接口 释放资源
        /// <summary>
        /// 释放资源(非托管 托管)
        /// </summary>
        public void Dispose()
        {
            // Dispose(bool) closes the device whatever the flag is, so disposal also runs
            // HandleDeviceRemoved and raises OnDeviceDisconnect.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="bDisposing">
        /// 状态：
        /// false:   only release no-managed resource
        /// true:    release managed and no-managed resources
        /// </param>
        protected virtual void Dispose(Boolean bDisposing)
        {
            try
            {
                // Any exception from CloseDevice, including one thrown by a disconnect handler, is
                // printed and swallowed, so Dispose itself does not throw.
                CloseDevice();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            return;

        }
        #endregion 实现IDisposable接口 释放资源

        #region 构造方法
        public CHidUsb(String sVID, String sPID)
        {
            // One manual-reset event per instance, shared by every overlapped Read and Write;
            // CloseDevice closes it and ConnectDevice makes it again.
            m_Overlapped = new CApiDeclare.OVERLAPPED();
            /// 创建事件
            this.m_Overlapped.Event = CApiDeclare.CreateEvent
            (
                0,
                CApiDeclare.TRUE,//CApiDeclare.TRUE/CApiDeclare.FALSE:手动、自动重设状态
                0,
                ""
            );
            // Both IDs go through StrTransNum, where a "0x" or "0X" prefix means hexadecimal and
            // anything else decimal, so "0x0010" and "16" give the same value 16. A string that
            // Convert cannot parse throws out of the constructor.
            this.setDeviceIDs(sVID,sPID);
        }
        #endregion 构造方法

        #region 属性方法
        /// <summary>
        /// InputReport 长度
        /// </summary>
        public int InputReportLength
        {
            get
            {
                return this.m_iInputReportLength;
            }
        }
        /// <summary>
        /// OutputReport 长度
        /// </summary>
        public int OutputReportLength
        {
            get
            {
                return this.m_iOutputReportLength;
            }
        }
        /// <summary>
        /// FeatureReport
        /// </summary>
        public int FeatureReportLength
        {
            get
            {
                return this.m_iFeatureReportLength;
            }
        }

        /// <summary>
        /// usb 连接状态属性
        /// </summary>
        public Boolean ConnectStatus
        {
            get
            {
                return m_connectState;
            }
        }
        #endregion 属性方法
        /// <summary>
        /// 使能
        /// </summary>
        public bool EnabledDevice()
        {
            if (!this.m_connectState)
            {
                // The search runs only while disconnected, so calling this again on a connected
                // device neither reopens the handle nor raises OnDeviceConnect a second time.
                this.m_connectState = FindConnectUsbDevice();
            }
            return this.m_connectState;
        }
        /// <summary>
        /// 失能
        /// </summary>
        public bool DisabledDevice()
        {
            // DisabledDevice reports true even when no device was open, and CloseDevice still
            // raises OnDeviceDisconnect in that case.
            this.CloseDevice();
            return true;
        }
        /// <summary>
        /// 在USB总线上扩展设备
        /// </summary>
        /// <param name="ivid">
        /// 源VID
        /// </param>
        /// <param name="ipid">
        /// 源PID
        /// </param>
        /// <returns>
        /// false:失败
        /// true :成功
        /// </returns>
        public bool FindUsbDevice(UInt32 ivid, UInt32 ipid)
        {
            // Only checks that a matching device is present. Unlike FindConnectUsbDevice it stores
            // no path, opens no handle and raises no event. Any exception during enumeration is
            // swallowed and counts as not found.
            String sIDs = String.Empty;
            String sPath = String.Empty;
            Boolean bFindDev = false;
            UInt32 uiIndex = 0;
            Guid GuidHidDev;
            IntPtr hDevInfo = IntPtr.Zero;

            /// check vid
            if (ivid == 0)
                return false;
            /// check pid
            if (ipid == 0)
                return false;

            // The IDs are written as lower-case hex padded to four digits, e.g. 0x10 and 0x2A give
            // "vid_0010&pid_002a". IndexOf below is case-sensitive, so the device path must
            // contain exactly this form.
            sIDs = String.Format("vid_{0:x4}&pid_{1:x4}", ivid, ipid);
            try
            {
                
                /// 获得HID全局唯一标示符
                CApiDeclare.HidD_GetHidGuid(out GuidHidDev);
                /// 捕获非操作系统异常
                Marshal.GetLastWin32Error();
                /// 获得一个全局唯一的Hid设备信息集合
                hDevInfo = CApiDeclare.SetupDiGetClassDevs
                (
                   ref GuidHidDev,
                   null,
                   0,
                   CApiDeclare.DIGCF_PRESENT | CApiDeclare.DIGCF_INTERFACEDEVICE
                );
                    /// 捕获非操作系统异常
                Marshal.GetLastWin32Error();

                /// 创建连接设备结构
                CApiDeclare.SP_DEVICE_INTERFACE_DATA idevInfoData = new CApiDeclare.SP_DEVICE_INTERFACE_DATA();
                // SetupDiEnumDeviceInterfaces checks this size field, so it must hold the
                // marshalled size of the structure before the first call.
                idevInfoData.Size = Convert.ToUInt32(Marshal.SizeOf(idevInfoData));
                idevInfoData.InterfaceClassGuid = Guid.Empty;
                idevInfoData.Reserved = IntPtr.Zero;
                idevInfoData.Flags = 0;
                /// 获取添加的设备
                while (CApiDeclare.SetupDiEnumDeviceInterfaces(hDevInfo, 0, ref GuidHidDev, uiIndex, ref idevInfoData))
                {
                    /// obtain device path to determine vid/pid/pg
                    sPath = getDevicePath(hDevInfo, ref idevInfoData);

                    // The first interface whose path contains the ID string wins, and later
                    // matches are not looked at.
                    if (sPath.IndexOf(sIDs) >= 0)
                    {
                        //连接设备成功
                        bFindDev = true;
                        break;
                    }
                    // Indices run from 0 upward. The loop stops when enumeration returns false,
                    // which happens once the index passes the last interface.
                    uiIndex++;
                }
                /// 捕获非操作系统异常
                Marshal.GetLastWin32Error();
            }
            catch (Exception)
            {

            }
            finally
            {
                // Runs on every path, so the device information set is released after a match,
                // after no match and after an exception.
                CApiDeclare.SetupDiDestroyDeviceInfoList(hDevInfo);
            }
            return bFindDev;
        }

       

        /// <summary>
        /// 读取数据
        /// </summary>
        protected void Read()
        {
            // The array is one byte longer than the InputReportLength bytes that ReadFile is asked
            // for, and the whole array, extra byte included, is handed to the input report. With
            // InputReportLength 65 the report receives 66 bytes.
            Byte[] inputBuffer = new Byte[InputReportLength + 1];
            int iByteRead = 0;
            int iErrCode = 0;
            int iWaitRet;
            Boolean bRW = false;
            // The kernel may still fill the buffer and the overlapped structure after ReadFile has
            // returned, so the buffer stays pinned and the structure in unmanaged memory until the
            // read has ended.
            GCHandle hInputBuffer;
            IntPtr ipOverlapped;
            // On a closed device Read returns at once, with no event and no callback.
            if (!this.m_connectState)
                return;

            // The structure is copied into fresh unmanaged memory on each call, so its offset and
            // status fields are cleared first.
            this.m_Overlapped.Internal = 0u;
            this.m_Overlapped.InternalHigh = 0u;
            this.m_Overlapped.Offset = 0u;
            this.m_Overlapped.OffsetHigh = 0u;

            // The event is manual-reset, so without this reset a signal left by an earlier
            // operation would make the wait below succeed before this read had ended.
            CApiDeclare.ResetEvent(this.m_Overlapped.Event);
            hInputBuffer = GCHandle.Alloc(inputBuffer, GCHandleType.Pinned);
            ipOverlapped = Marshal.AllocHGlobal(Marshal.SizeOf(this.m_Overlapped));
            Marshal.StructureToPtr(this.m_Overlapped, ipOverlapped, false);
            try
            {
                /// read data assy. from usb
                bRW = CApiDeclare.ReadFile(this.m_ihHidDev, inputBuffer,
                                                InputReportLength, ref iByteRead,
                                                ipOverlapped);
                // When ReadFile returns true the report has arrived at once, and it is delivered
                // below without any wait.
                if (bRW == false)
                {
                    /// read fail...
                    iErrCode = Marshal.GetLastWin32Error();
                    // Error 0, an invalid handle and 996 leave bRW false and do nothing more. Only
                    // the pending case waits, and any other error closes the device.
                    switch (Convert.ToUInt32(iErrCode))
                    {
                        
                        case 0:
                        case CApiDeclare.ERROR_INVALID_HANDLE:
                        case 996:
                            break;
                        case CApiDeclare.ERROR_IO_PENDING:
                            /// pending
                            iWaitRet = CApiDeclare.WaitForSingleObject(this.m_Overlapped.Event, 0);
                            switch (iWaitRet)
                            {
                                case CApiDeclare.WAIT_OBJECT_0:
                                    /// overlapped operate success
                                    bRW = CApiDeclare.GetOverlappedResult(this.m_ihHidDev, ipOverlapped, out iByteRead, true);
                                    /// if success
                                    if (bRW)
                                        break;
                                    /// if fail
                                    CloseDevice();
                                    break;
                                // A read not completed at the moment of the check is cancelled,
                                // and this call delivers nothing; it waits for the cancel to end.
                                case CApiDeclare.WAIT_TIMEOUT:
                                    /// wait over time
                                    CApiDeclare.CancelIo(this.m_ihHidDev);
                                    CApiDeclare.GetOverlappedResult(this.m_ihHidDev, ipOverlapped, out iByteRead, true);
                                    break;
                                default:
                                    /// other wait fail
                                    CloseDevice();
                                    break;
                            }
                            break;
                        default:
                            CloseDevice();
                            break;
                    }
                }
                /// if read usb data is ok,will buildup InputReport and send call back event
                if (bRW)
                {
                    // The base CreateInputReport returns null, so only a subclass that overrides
                    // it gets past SetData here. SetData runs the report's ProcessData before
                    // HandleDataReceived sees the report.
                    InputReport inputReport = this.CreateInputReport();
                    inputReport.SetData(inputBuffer);
                    this.HandleDataReceived(inputReport);
                }

            }
            catch (Exception ex)
            {
                // Any exception, including one from a report or a data handler, closes the device
                // and calls HandleDeviceRemoved again after the call CloseDevice makes itself,
                // then goes on to the caller.
                CloseDevice();
                HandleDeviceRemoved();
                throw ex;

            }
            finally
            {
                hInputBuffer.Free();
                Marshal.FreeHGlobal(ipOverlapped);
            }

        }

        /// <summary>
        /// 向USB输入报表
        /// </summary>
        /// <param name="oOutRpt">
        /// be send buffer
        /// </param>
        protected void Write(OutputReport oOutRpt)
        {
            int iByteWrite = 0;
            GCHandle hOutBuffer;
            IntPtr ipOverlapped;
            // A null report is ignored without error.
            if (oOutRpt == null)
            {
                return;
            }
            // As in Read, the buffer stays pinned and the overlapped structure in unmanaged memory
            // until the write has ended.
            hOutBuffer = GCHandle.Alloc(oOutRpt.Buffer, GCHandleType.Pinned);
            ipOverlapped = Marshal.AllocHGlobal(Marshal.SizeOf(this.m_Overlapped));
            try
            {
                //初始化异步结构
                this.m_Overlapped.Internal = 0u;
                this.m_Overlapped.InternalHigh = 0u;
                this.m_Overlapped.Offset = 0u;
                this.m_Overlapped.OffsetHigh = 0u;
                CApiDeclare.ResetEvent(this.m_Overlapped.Event);
                // The copy is taken after the reset, so the unmanaged structure starts with zeroed
                // fields and an unsignalled event.
                Marshal.StructureToPtr(this.m_Overlapped, ipOverlapped, false);
                // Returns when the write has ended; Read and Write share m_Overlapped and its
                // event, so they must not run at the same time.
                if (!CApiDeclare.WriteFile(this.m_ihHidDev, oOutRpt.Buffer,
                                      oOutRpt.BufferLength, ref iByteWrite,
                                      ipOverlapped)
                    && (Convert.ToUInt32(Marshal.GetLastWin32Error()) == CApiDeclare.ERROR_IO_PENDING))
                {
                    // Write has no result value. When WriteFile fails with an error other than
                    // pending, the method returns without raising anything.
                    CApiDeclare.GetOverlappedResult(this.m_ihHidDev, ipOverlapped, out iByteWrite, true);
                }
            }
            catch (Exception ex)
            {
                CloseDevice();
                Console.WriteLine(ex.ToString());
                // The original exception is printed and replaced by a HidUsbException once the
                // device has been closed.
                throw new HidUsbException( "Exception:Write Data.");
            }
            finally
            {
                hOutBuffer.Free();
                Marshal.FreeHGlobal(ipOverlapped);
            }
            return;
        }

        /// <summary>
        /// 使用hid API发送feature report
        /// </summary>
        /// <param name="oFeatRpt">
        /// be set buffer
        /// </param>
        /// <returns>
        /// false：send fail
        /// true : send success
        /// </returns>
        protected Boolean HidSetFeature(SetFeatureReport oFeatRpt)
        {
            Boolean bRet = false;
            if (oFeatRpt == null)
                return false;
            Byte[] inData = oFeatRpt.Buffer;
            try
            {
                // The report is sent only when its buffer length equals the device's
                // FeatureReportLength. SetFeatureReport allocates exactly that length, so a
                // mismatch comes from a buffer set anew through SetBuffer or from a reconnect with
                // other lengths. On a mismatch bRet stays false and the presence check below runs.
                if (oFeatRpt.BufferLength == m_iFeatureReportLength)
                {
                    bRet = CApiDeclare.HidD_SetFeature(this.m_ihHidDev, inData, oFeatRpt.BufferLength);
                }
            }
            catch (Exception ex)
            {
                /// if exception then disabled usbhid then throw exception
                CloseDevice();
                Console.WriteLine(ex.ToString());
                throw new HidUsbException("HidD_SetFeature fail.");
            }
            /// check if fail
            if (!bRet)
            {
                /// if connect usbhid not find,set device disconnect
                if (!this.FindUsbDevice(m_VID, m_PID))
                {
                    this.CloseDevice();
                }
            }
            return bRet;
        }

        /// <summary>
        /// 获得特定报表
        /// </summary>
        /// <returns>
        /// get report
        /// </returns>
        protected GetFeatureReport HidGetFeature()
        {
            // Both the buffer and the length passed to HidD_GetFeature are one larger than
            // FeatureReportLength, e.g. 9 bytes for a length of 8.
            Byte[] pData = new Byte[FeatureReportLength + 1];
            Boolean bRet = false;
            try
            {
                bRet = CApiDeclare.HidD_GetFeature(this.m_ihHidDev, pData, this.FeatureReportLength + 1);
            }
            catch (Exception ex)
            {
                this.CloseDevice();
                Console.WriteLine(ex.ToString());
                throw new HidUsbException("HidD_GetFeature is fail.");
            }
            if (bRet == true)
            {
                // As with input reports, the base factory returns null, so a subclass must
                // override CreateGetFeatureReport. SetData runs ProcessData on the filled buffer.
                GetFeatureReport gfReport = this.CreateGetFeatureReport();
                gfReport.SetData(pData);
                return gfReport;
            }
            else
            {
                if (!this.FindUsbDevice(m_VID, m_PID))
                {
                    CloseDevice();
                }
            }
            // null means the call failed. The device is closed as well when it has also left the
            // bus.
            return null;
        }


        /// <summary>
        /// 处理设备接受数据后续业务
        /// </summary>
        /// <param name="oInRep">
        /// 设备数据
        /// </param>
        virtual protected void HandleDataReceived(InputReport oInRep)
        {

        }

        /// <summary>
        /// 设备硬件移除后续业务
        /// </summary>
        virtual protected void HandleDeviceRemoved()
        {

        }

        /// <summary>
        /// 创建一个输入报表
        /// </summary>
        /// <returns>
        /// report接口对象
        /// </returns>
        virtual public InputReport CreateInputReport()
        {
            return null;
        }
        /// <summary>
        /// 创建一个GetFeature报表
        /// </summary>
        /// <returns>
        /// report接口对象
        /// </returns>
        virtual public GetFeatureReport CreateGetFeatureReport()
        {
            return null;
        }

        #region private method
        /// <summary>
        /// set device vid/pid
        /// </summary>
        /// <param name="sVID">
        /// 设备厂家字符型ID
        /// </param>
        /// <param name="sPID">
        /// 设备产品字符型ID
        /// </param>
        private bool setDeviceIDs(string sVID,string sPID)
        {
            //初始化变量
            this.m_DevicePath = String.Empty;
            // The state starts disconnected with an empty path. The result is always false, and
            // the constructor ignores it.
            this.m_connectState = false;
            this.m_VID = this.StrTransNum(sVID);
            this.m_PID = this.StrTransNum(sPID);

            return false;
        }

        /// <summary>
        /// 16进制字符检验
        /// </summary>
        /// <param name="sVal">
        /// 字符
        /// </param>
        /// <returns>
        /// false:数字型
        /// true ：16进制
        /// </returns>
        private Boolean IsHex(String sVal)
        {
            // Only a leading "0x" or "0X" counts as hex. Shorter strings, including the empty one,
            // are treated as decimal.
            if (sVal.Length < 2)
                return false;
            String sHead = sVal.ToUpper();
            if (sHead.Substring(0, 2).Equals("0X"))
                return true;
            return false;
        }

        /// <summary>
        /// 字符转数字
        /// </summary>
        private UInt32 StrTransNum(String sVal)
        {
            String stemp;
            // For example "0x1A2B" gives 6699 and "4660" gives 4660, while "0x" and "" give 0,
            // which makes FindConnectUsbDevice return false before any search. Strings that
            // Convert cannot parse, or that exceed 32 bits, throw.
            int iLength = sVal.Length;

            if (this.IsHex(sVal))
            {
                iLength = sVal.Length - 2;
                if (iLength > 0)
                {
                    stemp = sVal.Substring(2, iLength);
                    return Convert.ToUInt32(stemp, 16);
                }
            }
            else
            {
                if (iLength > 0)
                {
                    return Convert.ToUInt32(sVal, 10);
                }
            }
            return 0;
        }

        /// <summary>
        /// USB 设备路径
        /// </summary>
        /// <param name="ihDevInfo">
        /// 设备集合
        /// </param>
        /// <param name="DevInterfaceData">
        /// 设备信息
        /// </param>
        private String getDevicePath(IntPtr ihDevInfo, ref CApiDeclare.SP_DEVICE_INTERFACE_DATA DevInterfaceData)
        {
            UInt32 uiSize = 0;
            CApiDeclare.PSP_DEVICE_INTERFACE_DETAIL_DATA idevDetail;
            // This first call passes no buffer, only to learn the required size in uiSize, and its
            // failure is expected.
            CApiDeclare.SetupDiGetDeviceInterfaceDetail
            (
            ihDevInfo,
            ref DevInterfaceData,
            IntPtr.Zero,
            0,
            ref uiSize,
            IntPtr.Zero
            );
            if (uiSize > 0)
            {
                idevDetail = new CApiDeclare.PSP_DEVICE_INTERFACE_DETAIL_DATA();
                // The Size field must hold the fixed value SetupAPI expects for the process's
                // pointer width, chosen here by IntPtr.Size, rather than the buffer size.
                if(IntPtr.Size == 8)
                    idevDetail.Size = 8;
                else
                    idevDetail.Size = 5;
                
                // The second call fills the structure, and its DevicePath is what the method
                // returns.
                CApiDeclare.SetupDiGetDeviceInterfaceDetail
                (
                    ihDevInfo, 
                    ref DevInterfaceData, 
                    ref idevDetail, 
                    uiSize, 
                    ref uiSize, 
                    IntPtr.Zero
                );
                return idevDetail.DevicePath;
            }
            else
            {
                Marshal.GetLastWin32Error();
                // An empty path contains no ID string, so the caller simply moves on to the next
                // interface.
                return String.Empty;
            }
        }

        /// <summary>
        /// USB 连接
        /// </summary>
        /// <returns>
        /// false:失败
        /// true :成功
        /// </returns>
        private Boolean FindConnectUsbDevice()
        {
            // Runs the same enumeration as FindUsbDevice, but a match stores the path and opens
            // the device, and the outcome is announced by an event.
            String sIDs = String.Empty;
            String sPath = String.Empty;
            Boolean bFindDev = false;
            UInt32 uiIndex = 0;
            Guid GuidHidDev;
            IntPtr hDevInfo = IntPtr.Zero;
             
            /// check vid
            if (m_VID == 0)
                return false;
            /// check pid
            if (m_PID == 0)
                return false;

            sIDs = String.Format("vid_{0:x4}&pid_{1:x4}", m_VID, m_PID);
            try
            {
                /// 获得HID全局唯一标示符
                CApiDeclare.HidD_GetHidGuid(out GuidHidDev);
                /// 捕获非操作系统异常
                Marshal.GetLastWin32Error();
                /// 获得一个全局唯一的Hid设备信息集合
                hDevInfo = CApiDeclare.SetupDiGetClassDevs
                (
                   ref GuidHidDev,
                   null,
                   0,
                   CApiDeclare.DIGCF_PRESENT | CApiDeclare.DIGCF_INTERFACEDEVICE
                );
                /// 捕获非操作系统异常
                Marshal.GetLastWin32Error();

                /// 创建连接设备结构
                CApiDeclare.SP_DEVICE_INTERFACE_DATA idevInfoData = new CApiDeclare.SP_DEVICE_INTERFACE_DATA();
                idevInfoData.Size = Convert.ToUInt32(Marshal.SizeOf(idevInfoData));
                idevInfoData.InterfaceClassGuid = Guid.Empty;
                idevInfoData.Reserved = IntPtr.Zero;
                idevInfoData.Flags = 0;
                /// 获取添加的设备
                while (CApiDeclare.SetupDiEnumDeviceInterfaces(hDevInfo, 0, ref GuidHidDev, uiIndex, ref idevInfoData))
                {
                    /// obtain device path to determine vid/pid/pg
                    sPath = this.getDevicePath( hDevInfo, ref idevInfoData);

                    if(sPath.IndexOf(sIDs) >= 0)
                    {
                        // The path is stored first because ConnectDevice throws when it is empty.
                        this.m_DevicePath = sPath;
                        //连接设备成功
                        bFindDev = this.ConnectDevice();
                        break;
                    }
                    uiIndex++;
                }
                /// 捕获非操作系统异常
                Marshal.GetLastWin32Error();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            finally
            {
                CApiDeclare.SetupDiDestroyDeviceInfoList(hDevInfo);
            }
            // Exactly one event is raised per call, after the device list has been released:
            // OnDeviceConnect on success, otherwise OnDeviceDisconnect, which is raised even when
            // no device matched at all.
            if (bFindDev)
            {
                if (this.OnDeviceConnect != null)
                {
                    this.OnDeviceConnect(this, new EventArgs());
                }
            }
            else
            {
                if (this.OnDeviceDisconnect != null)
                {
                    this.OnDeviceDisconnect(this, new EventArgs());
                }
            }
            return bFindDev;
        }

        /// <summary>
        /// USB 使能
        /// </summary>
        /// <returns>
        /// false:使能失败
        /// true:使能成功
        /// </returns>
        private Boolean ConnectDevice()
        {
            int iDev=0;
            // The state stays false until the capabilities have been read, so any throw below
            // leaves the object disconnected.
            this.m_connectState = false;
            if (m_DevicePath == String.Empty)
            {
                throw new HidUsbException("Device Path is Null.");
            }
            /// 重新创建前先断开
            if (m_ihHidDev != IntPtr.Zero)
            {
                // Subscribers are held aside while closing, so this close raises no disconnect
                // event; they are subscribed again afterwards.
                System.EventHandler ehDisconnect = this.OnDeviceDisconnect;
                if (this.OnDeviceDisconnect != null)
                {
                    OnDeviceDisconnect = null;
                }
                CloseDevice();
                OnDeviceDisconnect = ehDisconnect;
                m_ihHidDev = IntPtr.Zero;
            }
            /// CloseDevice closed the overlapped event, so it is made again
            if (this.m_Overlapped.Event == IntPtr.Zero)
            {
                this.m_Overlapped.Event = CApiDeclare.CreateEvent(0, CApiDeclare.TRUE, 0, "");
            }
            /// 创建HID句柄
            m_ihHidDev = CApiDeclare.CreateFile(m_DevicePath, CApiDeclare.GENERIC_WRITE | CApiDeclare.GENERIC_READ, CApiDeclare.FILE_SHARE_WRITE | CApiDeclare.FILE_SHARE_READ, 0, CApiDeclare.OPEN_EXISTING, CApiDeclare.FILE_FLAG_OVERLAPPED, 0);
            // -1 is INVALID_HANDLE_VALUE, and zero is also treated as failure.
            iDev = m_ihHidDev.ToInt32();
            if((iDev == -1)||(iDev == 0))
            {
                // The second attempt asks for no read or write access, with the same sharing mode
                // and overlapped flag.
                m_ihHidDev = CApiDeclare.CreateFile(m_DevicePath, 0, CApiDeclare.FILE_SHARE_WRITE | CApiDeclare.FILE_SHARE_READ, 0, CApiDeclare.OPEN_EXISTING, CApiDeclare.FILE_FLAG_OVERLAPPED, 0);
            }
            iDev = m_ihHidDev.ToInt32();
            Marshal.GetLastWin32Error();
            if ((iDev == -1)||(iDev == 0))
            {
                // The message carries the last Win32 error as eight hex digits, taken right after
                // the failing CreateFile.
                throw HidUsbException.LastWinErrorException("CreatFile failed.");
            }
            
            int iPreparsedData = -1;
            // The capabilities come from the preparsed data, which has to be freed once they are
            // read.
            if (CApiDeclare.HidD_GetPreparsedData(this.m_ihHidDev, out iPreparsedData))
            {
                try
                {
                    CApiDeclare.HIDP_CAPS capsHid = new CApiDeclare.HIDP_CAPS();
                    CApiDeclare.HidP_GetCaps(iPreparsedData, ref capsHid);
                    /// 获得输入报表长度
                    m_iInputReportLength = capsHid.InputReportByteLength;
                    /// 获得输出报表长度
                    m_iOutputReportLength = capsHid.OutputReportByteLength;
                    /// 获得特性报表长度
                    m_iFeatureReportLength = capsHid.FeatureReportByteLength;

                    // The connect state is set only after all three lengths are known, since Read
                    // and the report classes size their buffers from them.
                    m_connectState = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    throw HidUsbException.LastWinErrorException("fail to get Caps from Hid.");
                }
                finally
                {
                    // Runs whether HidP_GetCaps succeeded or threw, so the preparsed data is
                    // released on every path.
                    CApiDeclare.HidD_FreePreparsedData(ref iPreparsedData);
                }
            }
            else
            {
                throw HidUsbException.LastWinErrorException("GetPreparsedData failed.");
            }
            return m_connectState;
        }

        /// <summary>
        /// 关闭设备
        /// </summary>
        private void CloseDevice()
        {
            int iDev;
            
            // Closes the handle if it looks valid, then closes the overlapped event and clears the
            // lengths, path, handle and state. It raises HandleDeviceRemoved and
            // OnDeviceDisconnect on every call, even when nothing was open, so a caller that must
            // stay quiet, as ConnectDevice does, unhooks the event first.
            iDev = m_ihHidDev.ToInt32();
            if ((iDev != -1) && (iDev != 0))
            {
                // Cancelling first ends any read or write still pending on the handle before the
                // handle is closed.
                CApiDeclare.CancelIo(this.m_ihHidDev);
                CApiDeclare.CloseHandle(this.m_ihHidDev);
            }
            /// 释放句柄
            CApiDeclare.CloseHandle(this.m_Overlapped.Event);
            /// 重定义异步Overlapped结构指针
           this.m_Overlapped.Event = IntPtr.Zero;
            
            // With the lengths at zero, report objects created before the next connect get empty
            // buffers.
            this.m_iInputReportLength = 0;
            this.m_iOutputReportLength = 0;
            this.m_iFeatureReportLength = 0;
            this.m_DevicePath = String.Empty;
            this.m_ihHidDev = IntPtr.Zero;
            this.m_connectState = false;

            this.HandleDeviceRemoved();
            if (this.OnDeviceDisconnect != null)
            {
                this.OnDeviceDisconnect(this, new EventArgs());
            }
            
        }
        #endregion private method
    }
}
