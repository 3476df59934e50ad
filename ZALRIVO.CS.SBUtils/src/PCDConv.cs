using System;
using System.Text;

namespace ZALRIVO.CS.SBUtils
{
    public class PCDConv
    {

        public static UInt32 PcdAToFFP(string nbr, out int status)
        {
            double dbl;
            float flt;

            try
            {
                dbl = Convert.ToDouble(nbr);
                flt = (float)dbl;
            }
            catch (OverflowException oe)
            {
                status = 1;
                return 0;
            }
            catch (FormatException fe)
            {
                status = 3;
                return 0;
            }

            if (flt == 0.0)
            {
                status = 0;
                return 0;
            }

            dbl = Math.Abs(dbl);

            if (dbl > 9.2233717E18f)
            {
                status = 1;
                if (flt < 0.0) return 0xFFFFFFFF; else return 0xFFFFFF81;
            }

            if (dbl < 2.7105055E-20f)
            {
                status = 2;
                return 0;
            }

            status = 0;
            return PcdIEEEToFFP(flt);
        }

        /// <summary>
        /// Convert PCD numeric double word value to string formated floating point string. Format is x.xxxxxxE+xx
        /// </summary>
        /// <param name="ffp">Floating point in PCD format.</param>
        /// <returns>String formated as floating point.</returns>
        public static String PcdFFPToA(UInt32 ffp)
        {
            if ((ffp & 0x80000000) == 0 && ffp != 0)
                return " ?.??????E+??";

            float r;

            r = PcdFFPToIEEE(ffp);
            if (r < 0)
                return string.Format(null, "{0:0.000000E+00}", r);
            else
                return string.Format(null, "{0: 0.000000E+00}", r);
        }

        /// <summary>
        /// Convert PCD floating point number to IEEE floating point number
        /// </summary>
        /// <param name="ffp">PCD floating point double word</param>
        /// <returns>floating point IEEE number</returns>
        public static float PcdFFPToIEEE(UInt32 ffp)
        {
            byte[] bytes;
            int i;

            if ((ffp & 0x80000000) == 0)
                return 0;

            ffp <<= 1;

            unchecked
            {
                byte exp = (byte)ffp;
                exp ^= 0x80;
                exp >>= 1;
                if ((exp & 0x40) != 0)
                    exp += 0x80;
                exp -= 126 + 4;
                ffp = (ffp & 0xffffff00) + exp;
                for (i = 0; i < 9; i++)
                    ffp = (ffp & 1) == 1 ? ffp >> 1 | 0x80000000 : ffp >> 1;
            }

            bytes = BitConverter.GetBytes(ffp);
            return BitConverter.ToSingle(bytes, 0);
        }

        /// <summary>
        /// Convert IEEE floating point value into a PCD floating point double word number
        /// </summary>
        /// <param name="f">float, IEEE floatingpoint number</param>
        /// <returns>PCD FFP number</returns>
        public static UInt32 PcdIEEEToFFP(float f)
        {
            byte[] bytes;
            int i;
            UInt32 b;

            bytes = BitConverter.GetBytes(f);
            b = BitConverter.ToUInt32(bytes, 0);
            for (i = 0; i < 9; i++)
                b = (b & 0x80000000) == 0x80000000 ? b << 1 | 1 : b << 1;

            byte exp = (byte)b;
            if (exp < 62) return 0;
            if (exp > 189)
            {
                if ((b & 0x00000100) == 0) return 0xffffff81;
                return 0xffffffff;
            }

            exp = (byte)((exp << 1) + (3 + 2) ^ 0x80);

            b = (b & 0xFFFFFF00) + (uint)exp;
            b = (b & 1) == 1 ? b >> 1 | 0x80000000 : b >> 1;
            return b;
        }
    }
}
