/*
 * Decodes G.711 mu-law and A-law bytes into 16-bit linear samples, and expands a run of mu-law
 * bytes into a buffer with two bytes per sample. Each decoder undoes the byte's inversion, takes
 * the exponent and mantissa through PCLUtility.GetBigEndianBits, rebuilds the magnitude, applies
 * the sign and scales the result.
 */
using System;
using System.Text;

namespace PCLMellavan
{
	public class G711
	{
		public static Int16 DecodeG711MuLawByte(byte b)
		{
			byte bComplemented = (byte)(~b);
			byte exponents = PCLUtility.GetBigEndianBits(bComplemented, 1, 3);
			byte mantissa = PCLUtility.GetBigEndianBits(bComplemented, 4, 4);
			bool bSign = (bComplemented & 0x80) > 0;
			// Magnitude is (33 << e) + (m << (e + 1)) - 33, times 4. For example, e = 2 and m = 3
			// give 132 + 24 - 33 = 123, so 492. Byte 0xFF complements to zero and decodes to 0.
			Int16 iSample = (Int16)(33 << exponents);
			iSample += (Int16)(mantissa << (exponents + 1));
			iSample -= 33;
			if (bSign) iSample *= -1;
			iSample *= 4;
			return iSample;
		}

		/// <summary>
		/// Returns null for null input and throws if iOffset + iCount runs past the end. Each
		/// sample is written in BitConverter's host byte order, so the result is 2 * iCount bytes.
		/// </summary>
		public static byte[] DecodeG711MuLawBytes(byte[] abData, int iOffset, int iCount)
		{
			byte[] abSample = null;
			if (abData != null)
			{
				if (iOffset + iCount > abData.Length) throw new Exception(String.Format("iOffset({0}) + iCount({1}) > abData.Length({2}): ", iOffset, iCount, abData.Length));
				abSample = new byte[iCount * 2];
				for (int i = 0; i < iCount; i++)
				{
					byte[] abDecoded = BitConverter.GetBytes(G711.DecodeG711MuLawByte(abData[i + iOffset]));
					abSample[i * 2] = abDecoded[0];
					abSample[i * 2 + 1] = abDecoded[1];
				}
			}
			return abSample;
		}

		public static Int16 DecodeG711ALawByte(byte b)
		{
			Int16 iSample = 1;
			byte bComplemented = (byte)(b ^ 0xD5); //complemented all the odd bits

			byte exponents = PCLUtility.GetBigEndianBits(bComplemented, 1, 3);
			byte mantissa = PCLUtility.GetBigEndianBits(bComplemented, 4, 4);
			bool bSign = (bComplemented & 0x80) > 0;

			// Exponent 0 keeps the base at 1, so m = 5 gives 1 + 10 = 11, times 8 is 88. Exponent
			// 1 with m = 0 gives 33, times 8 is 264.
			if (exponents > 0)
				iSample = (Int16)(33 << (exponents - 1));
			iSample += (Int16)(mantissa << Math.Max((int)exponents, 1));
			if (bSign) iSample *= -1;
			iSample *= 8;
			return iSample;
		}
	}
}
