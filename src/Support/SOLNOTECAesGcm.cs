/*
 * AES-GCM authenticated encryption built on a raw AES block cipher, for 12-byte IVs and 16-byte
 * tags. encrypt returns the ciphertext followed by the tag, and decrypt returns the plaintext only
 * when the recomputed tag matches, otherwise null. Both derive the hash key H by encrypting a zero
 * block and build the initial counter J0 from the IV. ctr32 then supplies the keystream, and ghash
 * hashes AAD and ciphertext through mul128. A null plaintext or AAD is treated as empty.
 */
using System;
using System.Security.Cryptography;
using SOLNOTEC.Definition;

namespace SOLNOTEC.Support
{
	//	___________________________________________________________________________________________________________
	public static class SOLNOTECAesGcm
	{
		public const int tagLength = 16;
		public const int ivLength = 12;

		//	___________________________________________________________________________________________________________
		public static byte [] encrypt (byte [] key, byte [] iv, byte [] plain, byte [] aad = null)
		{
			using (Aes aes = create (key))
			using (ICryptoTransform e = aes.CreateEncryptor ())
			{
				// The tag is E(K, J0) XOR GHASH. Example: 20 bytes of plaintext give 20 bytes of
				// ciphertext plus 16 of tag, 36 in all.
				byte [] h = encBlock (e, new byte [tagLength]);

				byte [] j0 = j0_96 (iv);
				byte [] cipher = ctr32 (e, j0, plain ?? new byte [0]);
				byte [] ekj0 = encBlock (e, j0);
				byte [] s = ghash (h, aad ?? new byte [0], cipher);

				byte [] outp = new byte [cipher.Length + tagLength];
				for (int i = 0; i < tagLength; i++)
					ekj0 [i] ^= s [i];

				Buffer.BlockCopy (cipher, 0, outp, 0, cipher.Length);
				Buffer.BlockCopy (ekj0, 0, outp, cipher.Length, tagLength);

				return outp;
			}
		}

		//	___________________________________________________________________________________________________________
		public static byte [] decrypt (byte [] key, byte [] iv, byte [] cipherAndTag, byte [] aad = null)
		{
			// Input shorter than a tag gives null, as does a tag mismatch; a 16-byte input is an
			// empty message with its tag.
			if ((cipherAndTag == null) || (cipherAndTag.Length < tagLength))
				return null;

			using (Aes aes = create (key))
			using (ICryptoTransform e = aes.CreateEncryptor ())
			{
				byte [] h = encBlock (e, new byte [tagLength]);

				byte [] j0 = j0_96 (iv);
				byte [] cipher = new byte [cipherAndTag.Length - tagLength];
				Buffer.BlockCopy (cipherAndTag, 0, cipher, 0, cipher.Length);

				byte [] ekj0 = encBlock (e, j0);
				byte [] s = ghash (h, aad ?? new byte [0], cipher);

				// Differences across all 16 tag bytes are ORed together before deciding, and the
				// keystream is applied only once the tag matches.
				int diff = 0;
				for (int i = 0; i < tagLength; i++)
					diff |= (ekj0 [i] ^ s [i]) ^ cipherAndTag [cipher.Length + i];
				return diff != 0 ? null : ctr32 (e, j0, cipher);
			}
		}

		//	___________________________________________________________________________________________________________
		private static Aes create (byte [] key)
		{
			if (key == null)
				throw new ArgumentNullException ("key");
			Aes aes = Aes.Create ();
			// ECB with no padding makes the encryptor a single-block AES primitive, on which
			// counter mode and GHASH are built.
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;
			aes.Key = key;
			return aes;
		}

		private static byte [] encBlock (ICryptoTransform e, byte [] blk)
		{
			byte [] outp = new byte [tagLength];
			if (e.TransformBlock (blk, 0, tagLength, outp, 0) != tagLength)
				throw new CryptographicException ("AES block encrypt failed.");
			return outp;
		}

		private static byte [] j0_96 (byte [] iv)
		{
			if ((iv == null) || (iv.Length != ivLength))
				throw new ArgumentException ("GCM IV must be " + ivLength + " bytes (96-bit)", "iv");
			byte [] j0 = new byte [tagLength];
			Buffer.BlockCopy (iv, 0, j0, 0, ivLength);
			// With a 96-bit IV, J0 is the IV followed by a 32-bit counter of 1.
			j0 [tagLength - 1] = 0x01;
			return j0;
		}

		private static byte [] ctr32 (ICryptoTransform e, byte [] j0, byte [] data)
		{
			byte [] outp = new byte [data.Length];
			byte [] ctr = (byte []) j0.Clone ();
			for (int i = 0; i < data.Length; i += tagLength)
			{
				// The counter is bumped before use, so the first block uses J0+1 and J0 stays for
				// the tag. Only bytes 12 to 15 count, carrying leftwards and wrapping within them;
				// for example, a counter ending 00 FF becomes 01 00.
				for (int j = tagLength - 1; j >= ivLength; j--)
				{
					byte b = (byte) (ctr [j] + 1);
					ctr [j] = b;
					if (b != 0)
						break;
				}

				// The last block may be partial, so only n keystream bytes are used.
				int n = Math.Min (tagLength, data.Length - i);
				byte [] ks = encBlock (e, ctr);
				for (int j = 0; j < n; j++)
					outp [i + j] = (byte) (data [i + j] ^ ks [j]);
			}
			return outp;
		}

		private static byte [] ghash (byte [] h, byte [] aad, byte [] cipher)
		{
			ulong hH = read64 (h, 0), hL = read64 (h, 8);
			ulong yH = 0, yL = 0;

			foreach (byte [] ch in new byte [] [] { aad, cipher })
			{
				for (int i = 0; i < ch.Length; i += tagLength)
				{
					byte [] block = new byte [tagLength];
					// A partial last block is zero-padded, and AAD and ciphertext are padded
					// separately.
					Buffer.BlockCopy (ch, i, block, 0, Math.Min (tagLength, ch.Length - i));

					yH ^= read64 (block, 0);
					yL ^= read64 (block, 8);
					mul128 (ref yH, ref yL, hH, hL);
				}
			}

			// The closing length block holds the AAD bit length in the high half and the
			// ciphertext bit length in the low half, followed by one more multiply by H.
			yH ^= (ulong) aad.Length * 8;
			yL ^= (ulong) cipher.Length * 8;

			mul128 (ref yH, ref yL, hH, hL);

			byte [] outp = new byte [tagLength];
			write64 (yH, outp, 0);
			write64 (yL, outp, 8);
			return outp;
		}

		/// <summary>
		/// Multiplies X by Y in GF(2^128) in GCM bit order: bits of X are read from the most
		/// significant end, and V shifts right once per bit.
		/// </summary>
		private static void mul128 (ref ulong xH, ref ulong xL, ulong yH, ulong yL)
		{
			ulong zH = 0, zL = 0;
			ulong vH = yH, vL = yL;

			for (int i = 0; i < 128; i++)
			{
				if ((i < 64) ? ((xH >> (63 - i)) & 1UL) == 1 : ((xL >> (127 - i)) & 1UL) == 1)
				{
					zH ^= vH;
					zL ^= vL;
				}

				ulong lsb = vL & 1UL;
				vL = (vL >> 1) | (vH << 63);
				vH >>= 1;

				// A bit shifted out of V is folded back in with the GCM reduction constant.
				if (lsb == 1)
					vH ^= 0xe100000000000000UL;
			}

			xH = zH;
			xL = zL;
		}

		/// <summary>
		/// Big-endian read of eight bytes; write64 below is its inverse.
		/// </summary>
		private static ulong read64 (byte [] bytes, int index)
		{
			ulong result = 0;
			for (int i = 0; i < 8; i++)
				result = (result << 8) | bytes [index + i];
			return result;
		}

		private static void write64 (ulong x, byte [] bytes, int index)
		{
			for (int i = 7; i >= 0; i--)
			{
				bytes [index + i] = (byte) x;
				x >>= 8;
			}
		}
	}
}
