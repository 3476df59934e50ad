using System;
using System.Runtime.InteropServices;

namespace ZALRIVO.CS.SBMaster_UsbPlugin
{
    [StructLayout(LayoutKind.Sequential)]
    public struct GUID
    {
        /// <summary>
        /// The first integer of the GUID.
        /// </summary>
        public UInt32 data1;

        /// <summary>
        /// The first short of the GUID.
        /// </summary>
        public UInt16 data2;

        /// <summary>
        /// The second short of the GUID.
        /// </summary>
        public UInt16 data3;

        /// <summary>
        /// The first byte of the GUID.
        /// </summary>
        public byte data4_0;

        /// <summary>
        /// The second byte of the GUID.
        /// </summary>
        public byte data4_1;

        /// <summary>
        /// The third byte of the GUID.
        /// </summary>
        public byte data4_2;

        /// <summary>
        /// The fourth byte of of the GUID.
        /// </summary>
        public byte data4_3;

        /// <summary>
        /// The fifth byte of the GUID.
        /// </summary>
        public byte data4_4;

        /// <summary>
        /// The sixth byte of the GUID.
        /// </summary>
        public byte data4_5;

        /// <summary>
        /// The seventh byte of the GUID.
        /// </summary>
        public byte data4_6;

        /// <summary>
        /// The eighth byte of the GUID.
        /// </summary>
        public byte data4_7;

        public GUID(UInt32 data1, UInt16 data2, UInt16 data3, byte data4_0, byte data4_1, byte data4_2, byte data4_3, byte data4_4, byte data4_5, byte data4_6, byte data4_7)
		{
			this.data1 = data1;
			this.data2 = data2;
			this.data3 = data3;
			this.data4_0 = data4_0;
			this.data4_1 = data4_1;
			this.data4_2 = data4_2;
			this.data4_3 = data4_3;
			this.data4_4 = data4_4;
			this.data4_5 = data4_5;
			this.data4_6 = data4_6;
			this.data4_7 = data4_7;
		}
    }
}
