using System.Windows.Forms;


namespace USBMSR_Utility
{
   /// <summary>
   /// Field order matters: it follows the byte order of the output-format command, so reordering
   /// fields changes what a serializer laid out in declaration order would send.
   /// </summary>
   public struct stMSROutputDetail
    {
        public byte RptID;			//- HIDOutputRpt = 1	- CMD=$FD
        public byte CmdCode;		//- 1 - Output Format
        public byte Fixed;			//- 4 - Fixed constant value
        public byte TK1Decode;		//0- Enable Track 1 data field output as scan code, 1 - HID usage code.
        public byte TK2Decode;		//0- Enable Track 2 data field output as scan code, 1 - HID usage code.
        public byte TK3Decode;		//0- Enable Track 3 data field output as scan code, 1 - HID usage code.
        public char TK1SS;			//Track 1 sentinel start data field
        public char TK1ES;			//Track 1 sentinel end data field
        public char TK2SS;			//Track 2 sentinel start data field
        public char TK2ES;			//Track 2 sentinel end data field
        public char TK3SS;			//Track 3 sentinel start data field
        public char TK3ES;			//Track 3 sentinel end data field
        /// <summary>
        /// Three 2-bit track numbers share this byte, leaving two bits spare; each track number
        /// must fit in 0 to 3.
        /// </summary>
        public byte OutputOrder;	// Max 3 sets of track order number combine in single byte. Each set consumed 2 bits.
   }

   public struct stModeReadBeep
   {
       public byte RptID;			//- HIDOutputRpt = 1	- CMD=$FD
       public byte CmdCode;		//- 2 - Reader’s Mode
       public byte Fixed;			//- 4 - Fixed constant value
       /// <summary>
       /// False selects HID keyboard mode, so the default value of this struct requests keyboard
       /// mode.
       /// </summary>
       public bool blMode;			//- Enable USB peripheral mode if true, otherwise Enable HID keyboard
       public bool blReaderEnable;	//- Enable Reader port if true otherwise disable
       public bool blBeepEnable;	//- Enable internal buzzer operation
       public bool blOPOS;			//- Enable OPOS driver compatible operation.
       /// <summary>
       /// Delay is this value times 10 ms, so 0 to 255 gives 0 to 2550 ms; for example, 5 means 50
       /// ms.
       /// </summary>
       public byte bPooling;		//- In unit of 10ms, 0 means immediate response. In HID mode, data are stored internally before device polling. In USB peripheral mode, data are stored internally before host issues the Data Request command,$72
   }


}
