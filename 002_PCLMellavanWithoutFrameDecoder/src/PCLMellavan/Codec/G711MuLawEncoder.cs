/*
 * Encodes 16-bit linear PCM to G.711 mu-law. The static constructor fills a 65536-entry table
 * once, so each encode is a single lookup on the sample's low 16 bits, and negative shorts land in
 * the upper half. The overloads take one value, int or short arrays, or little-endian byte pairs.
 * Because the table is static, a ZeroTrap change made through any instance affects every caller.
 */
namespace PCLMellavan
{
	public class G711MuLawEncoder
	{
		public const int BIAS = 0x84;
		public const int MAX = 32635;

		private static byte[] pcmToMuLawMap;
		static G711MuLawEncoder()
		{
			pcmToMuLawMap = new byte[0x10000];

			for (int i = short.MinValue; i <= short.MaxValue; i++)
			{
				pcmToMuLawMap[i & 0xffff] = encode(i);
			}
		}

		/// <summary>
		/// Takes the sign from bit 15, then negates and clamps the value to MAX. Adding BIAS (132)
		/// guarantees a set bit between 7 and 14, so the segment search always ends with seg 0..7.
		/// For example, 1000 + 132 = 1132 finds bit 10, so seg = 3 and mant = (1132 &gt;&gt; 6)
		/// &amp; 0xF = 1, giving ~0x31 = 0xCE. Zero encodes to 0xFF.
		/// </summary>
		private static byte encode(int pcm)
		{
			int mask = ((pcm & 0x8000) >> 8);
			if (mask != 0)
				pcm = (-pcm);

			if (pcm > MAX)
				pcm = MAX;

			pcm += BIAS;
			int seg = 7;
			for (int maskSeg = 0x4000; (pcm & maskSeg) == 0; maskSeg >>= 1)
			{
				seg--;
			}

			int mant = (pcm >> (seg + 3)) & 0xF;
			return (byte)~(mask | (seg << 4) | mant);
		}

		/// <summary>
		/// The setter writes 2 or 0 into entries 0x8000–0x8484, which are the most negative
		/// samples, and the getter reports whether entry 33000 is nonzero. Before any set, that
		/// entry holds a clamped sample that encodes to 0, so the getter reads false.
		/// </summary>
		public bool ZeroTrap
		{
			get
			{
				return pcmToMuLawMap[33000] != 0;
			}
			set
			{
				byte zero = ((byte)(value ? 2 : 0));
				for (int i = 0x8000; i <= 0x8484; i++)
				{
					pcmToMuLawMap[i] = zero;
				}
			}
		}

		public static byte MuLawEncode(int pcm) { return pcmToMuLawMap[pcm & 0xffff]; }
		public static byte MuLawEncode(short pcm) { return pcmToMuLawMap[pcm & 0xffff]; }

		public static byte[] MuLawEncode(int[] data)
		{
			int numSamples = data.Length;
			byte[] output = new byte[numSamples];

			for (int i = 0; i < numSamples; i++)
			{
				output[i] = MuLawEncode(data[i]);
			}
			return output;
		}

		public static byte[] MuLawEncode(short[] data)
		{
			int numSamples = data.Length;
			byte[] output = new byte[numSamples];

			for (int i = 0; i < numSamples; i++)
			{
				output[i] = MuLawEncode(data[i]);
			}
			return output;
		}

		/// <summary>
		/// Each sample is low byte then high byte, e.g. {0xE8, 0x03} is 1000, which encodes to
		/// 0xCE. An odd trailing byte is ignored.
		/// </summary>
		public static byte[] MuLawEncode(byte[] data)
		{
			/* Assumes that the input buffer is a valid '16-bit' data (thus the input size should be a multiple of 2).
			 */

			int numSamples = data.Length >> 1;
			byte[] output = new byte[numSamples];

			for (int i = 0; i < numSamples; i++)
			{
				output[i] = MuLawEncode((data[(2 * i) + 1] << 8) | data[2 * i]);
			}
			return output;
		}



		/// <summary>
		/// Writes into target in place, so target needs at least data.Length / 2 bytes.
		/// </summary>
		public static void MuLawEncode(byte[] data, byte[] target)
		{
			int numSamples = data.Length >> 1;

			for (int i = 0; i < numSamples; i++)
			{
				target[i] = MuLawEncode((data[(2 * i) + 1] << 8) | data[2 * i]);
			}
		}
	}
}
