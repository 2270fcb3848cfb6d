/*
 * Implements a 16-byte block cipher whose round count and key come from an SM1KeyParameter. Init
 * turns the key into two four-word seed vectors and expands them into LoopCount + 1 round keys for
 * each direction. It also records the direction. ProcessBlock reads each block as four big-endian
 * words and applies an initial word rotation, then LoopCount rounds of key XOR, linear mixing and
 * byte substitution, then a final key XOR. Init must run before ProcessBlock, because the seed
 * vectors and key tables it fills are the only state the block routine reads.
 */
using System;

using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Utilities;

using Org.BouncyCastle.Utilities;

namespace Org.BouncyCastle.Crypto.Engines
{
	public class SM1Engine : IBlockCipher
	{
		/// <summary>
		/// One block is 16 bytes, handled as four 32-bit big-endian words.
		/// </summary>
		private const int BlockSize = 16;
		/// <summary>
		/// Byte substitution table with 256 entries, indexed by one byte of a data word in S.
		/// </summary>
		private static readonly Byte[] Sbox = new Byte[]
		{
			177, 8, 25, 57, 81, 229, 35, 125, 
			1, 70, 156, 19, 135, 231, 72, 103,
			200, 253, 149, 11, 58, 197, 122, 42,
			111, 2, 249, 59, 100, 68, 255, 73,
			78, 87, 120, 6, 46, 182, 136, 218,
			183, 141, 23, 195, 152, 77, 36, 107,
			245, 247, 205, 76, 96, 142, 129, 254,
			250, 3, 20, 27, 94, 65, 153, 80,
			151, 61, 91, 207, 29, 170, 9, 202, 
			14, 31, 167, 244, 51, 45, 32, 131, 
			63, 4, 242, 206, 139, 155, 196, 33,
			241, 165, 132, 66, 175, 201, 60, 121,
			52, 188, 126, 181, 28, 159, 216, 15,
			185, 230, 147, 47, 228, 239, 112, 24,
			110, 162, 189, 145, 179, 235, 164, 237,
			34, 95, 22, 234, 166, 7, 98, 143,
			178, 54, 146, 79, 90, 225, 144, 12,
			38, 160, 180, 84, 211, 41, 53, 127, 
			134, 115, 130, 106, 221, 18, 187, 64,
			44, 62, 217, 85, 10, 173, 213, 101,
			137, 227, 113, 222, 118, 89, 124, 74,
			224, 232, 69, 246, 174, 157, 172, 92,
			192, 0, 128, 116, 138, 99, 37, 40,
			190, 104, 214, 150, 97, 114, 184, 236,
			176, 204, 243, 43, 86, 21, 219, 240, 
			16, 93, 71, 209, 193, 50, 83, 67, 
			220, 203, 238, 140, 226, 158, 186, 223,
			102, 154, 39, 198, 208, 148, 163, 215,
			168, 133, 212, 161, 108, 5, 105, 13,
			169, 252, 123, 117, 191, 119, 210, 109,
			199, 88, 82, 194, 75, 48, 171, 49,
			251, 26, 56, 248, 233, 17, 55, 30
		};

		/// <summary>
		/// Eight rows of 16 nibble values; ExpandKeyG picks row i for the i-th nibble of a word, so
		/// every lookup result fits back into four bits.
		/// </summary>
		private static readonly UInt32[] KeySbox = new UInt32[]
		{
			5, 13, 9, 1, 0, 2, 10, 15,
			6, 7, 12, 8, 14, 3, 11, 4,
			2, 4, 15, 6, 8, 11, 14, 5,
			10, 13, 3, 12, 9, 7, 1, 0,
			4, 3, 5, 13, 15, 0, 8, 9,
			11, 2, 6, 14, 10, 1, 12, 7,
			15, 14, 0, 10, 1, 7, 3, 13,
			4, 12, 8, 5, 11, 9, 6, 2,
			4, 12, 8, 0, 1, 3, 11, 14,
			7, 6, 13, 9, 15, 2, 10, 5,
			1, 7, 12, 5, 11, 8, 13, 6,
			9, 14, 0, 15, 10, 4, 2, 3,
			13, 10, 12, 4, 6, 9, 1, 0,
			2, 11, 15, 7, 3, 8, 5, 14,
			9, 8, 6, 12, 7, 1, 5, 11,
			2, 10, 14, 3, 13, 15, 0, 4
		};

		/// <summary>
		/// Same layout as KeySbox, used by ExpandKeyGi in its place.
		/// </summary>
		private static readonly UInt32[] KeySboxi = new UInt32[]
		{
			4, 3, 5, 13, 15, 0, 8, 9,
			11, 2, 6, 14, 10, 1, 12, 7,
			15, 14, 0, 10, 1, 7, 3, 13,
			4, 12, 8, 5, 11, 9, 6, 2,
			5, 13, 9, 1, 0, 2, 10, 15,
			6, 7, 12, 8, 14, 3, 11, 4,
			2, 4, 15, 6, 8, 11, 14, 5,
			10, 13, 3, 12, 9, 7, 1, 0,
			3, 4, 13, 5, 0, 15, 9, 8,
			2, 11, 14, 6, 1, 10, 7, 12,
			10, 0, 14, 15, 13, 3, 7, 1,
			5, 8, 12, 4, 2, 6, 9, 11,
			7, 6, 8, 12, 3, 14, 4, 11,
			13, 5, 1, 9, 2, 0, 15, 10,
			14, 5, 8, 11, 15, 6, 2, 4,
			1, 0, 9, 7, 3, 12, 10, 13
		};

		/// <summary>
		/// XORed word by word with the first 16 key bytes to derive the A seed.
		/// </summary>
		private static readonly UInt32[] SK = new UInt32[]
		{
			0x191A4EF3, 0x67ECE281, 0xC903C46C, 0x23333C2A
		};

		/// <summary>
		/// Seed vectors set by GenerateVector; ProcessBlock treats a null A or B as an engine that
		/// has not been initialised.
		/// </summary>
		private UInt32[] A;

		private UInt32[] B;

		/// <summary>
		/// Two chains of LoopCount + 1 expanded key vectors, filled by Init and then split into the
		/// encryption and decryption schedules.
		/// </summary>
		private UInt32[][] Aex;

		private UInt32[][] Bex;

		private UInt32[][] EncryptLoopKey;

		private UInt32[][] DecryptLoopKey;

		/// <summary>
		/// Number of rounds taken from the key parameter; each schedule holds one more key than
		/// this, for the final XOR.
		/// </summary>
		private int LoopCount;

		private bool IsEncryption;

		private void GenerateVector(Byte[] key, bool forEncryption)
		{
			int keyLen = key.Length;

			UInt32[] MK = new UInt32[4];
			UInt32[] K = new UInt32[4];

			MK[0] = Pack.BE_To_UInt32(key, 0);
			MK[1] = Pack.BE_To_UInt32(key, 4);
			MK[2] = Pack.BE_To_UInt32(key, 8);
			MK[3] = Pack.BE_To_UInt32(key, 12);
			// Extra words are read after the first 16 bytes: a 32-byte key gives (32 - 13) >> 2 =
			// 4 words, while a 16-byte key gives 0, so K stays zero and XK equals MK.
			for (int i = 0; i < (keyLen - 13) >> 2; i++)
			{
				K[i] = Pack.BE_To_UInt32(key, i * 4 + 16);
			}

			A = new UInt32[4];
			B = new UInt32[4];

			UInt32[] FK = new UInt32[4];
			UInt32[] AS = new UInt32[4];

			FK[0] = MK[0] ^ SK[0];
			FK[1] = MK[1] ^ SK[1];
			FK[2] = MK[2] ^ SK[2];
			FK[3] = MK[3] ^ SK[3];

			// Each AS word is the XOR of three FK words, leaving out a different one each time,
			// which is the same mixing as L.
			AS[0] = FK[1] ^ FK[2] ^ FK[3];
			AS[1] = FK[0] ^ FK[1] ^ FK[2];
			AS[2] = FK[0] ^ FK[1] ^ FK[3];
			AS[3] = FK[0] ^ FK[2] ^ FK[3];

			// A rotation by 0 returns the word unchanged; see LeftLoopShift.
			A[0] = LeftLoopShift(AS[0], 0);
			A[1] = LeftLoopShift(AS[1], 8);
			A[2] = LeftLoopShift(AS[2], 16);
			A[3] = LeftLoopShift(AS[3], 24);

			UInt32[] XK = new UInt32[4];
			XK[0] = K[0] ^ MK[0];
			XK[1] = K[1] ^ MK[1];
			XK[2] = K[2] ^ MK[2];
			XK[3] = K[3] ^ MK[3];

			FK[0] = XK[1] ^ XK[2] ^ XK[3];
			FK[1] = XK[0] ^ XK[1] ^ XK[2];
			FK[2] = XK[0] ^ XK[1] ^ XK[3];
			FK[3] = XK[0] ^ XK[2] ^ XK[3];

			B[0] = LeftLoopShift(FK[0], 8);
			B[1] = LeftLoopShift(FK[1], 16);
			B[2] = LeftLoopShift(FK[2], 24);
			B[3] = LeftLoopShift(FK[3], 0);
		}

		/// <summary>
		/// Mixes X linearly, then passes the eight nibbles of Z[3] through their KeySbox rows to
		/// form P[3]. It combines P with Y under fixed rotations, so the result depends on both the
		/// chained vector and the fixed seed.
		/// </summary>
		private UInt32[] ExpandKeyG(UInt32[] X, UInt32[] Y)
		{
			UInt32[] Z = new UInt32[4];

			Z[0] = X[0] ^ X[2] ^ X[3];
			Z[1] = X[0] ^ X[1] ^ X[3];
			Z[2] = X[0] ^ X[1] ^ X[2];
			Z[3] = X[0] ^ X[1] ^ X[2] ^ X[3];

			Byte[] A = new Byte[8];
			A[0] = (Byte)((Z[3] >> 28) & 0xf);
			A[1] = (Byte)((Z[3] >> 24) & 0xf);
			A[2] = (Byte)((Z[3] >> 20) & 0xf);
			A[3] = (Byte)((Z[3] >> 16) & 0xf);
			A[4] = (Byte)((Z[3] >> 12) & 0xf);
			A[5] = (Byte)((Z[3] >> 8) & 0xf);
			A[6] = (Byte)((Z[3] >> 4) & 0xf);
			A[7] = (Byte)(Z[3] & 0xf);

			UInt32[] P = new UInt32[4];
			UInt32[] B = new UInt32[4];

			P[0] = Z[0] ^ Y[0];
			P[1] = Z[1] ^ Y[1];
			P[2] = Z[2] ^ Y[2];
			// A nibble at position i indexes KeySbox[i * 16 + nibble]. For example, a top nibble
			// of 3 reads KeySbox[3] and places it back in bits 28 to 31.
			P[3] = (KeySbox[A[0]] << 28)
					| (KeySbox[A[1] + 16] << 24)
					| (KeySbox[A[2] + 32] << 20)
					| (KeySbox[A[3] + 48] << 16)
					| (KeySbox[A[4] + 64] << 12)
					| (KeySbox[A[5] + 80] << 8)
					| (KeySbox[A[6] + 96] << 4)
					| (KeySbox[A[7] + 112]);

			B[0] = LeftLoopShift(P[3], 1) ^ Y[3];
			B[1] = LeftLoopShift(P[0], 8) ^ LeftLoopShift(P[3], 17);
			B[2] = LeftLoopShift(P[1], 7) ^ LeftLoopShift(P[3], 25);
			B[3] = LeftLoopShift(P[2], 1) ^ LeftLoopShift(P[3], 9);

			return B;
		}

		/// <summary>
		/// Rebuilds Z from X and Y[3] with right rotations, starting with Z[3] and feeding it into
		/// the other three words. Its nibbles go through KeySboxi, and the output is mixed with
		/// plain XORs.
		/// </summary>
		private UInt32[] ExpandKeyGi(UInt32[] X, UInt32[] Y)
		{
			UInt32[] Z = new UInt32[4];
			Z[3] = RightLoopShift(X[0] ^ Y[3], 1);
			Z[2] = RightLoopShift(LeftLoopShift(Z[3], 9) ^ X[3], 1);
			Z[1] = RightLoopShift(LeftLoopShift(Z[3], 25) ^ X[2], 7);
			Z[0] = RightLoopShift(LeftLoopShift(Z[3], 17) ^ X[1], 8);

			Byte[] A = new Byte[8];
			A[0] = (Byte)((Z[3] >> 28) & 0xf);
			A[1] = (Byte)((Z[3] >> 24) & 0xf);
			A[2] = (Byte)((Z[3] >> 20) & 0xf);
			A[3] = (Byte)((Z[3] >> 16) & 0xf);
			A[4] = (Byte)((Z[3] >> 12) & 0xf);
			A[5] = (Byte)((Z[3] >> 8) & 0xf);
			A[6] = (Byte)((Z[3] >> 4) & 0xf);
			A[7] = (Byte)(Z[3] & 0xf);

			UInt32[] P = new UInt32[4];
			UInt32[] B = new UInt32[4];

			P[0] = Z[0] ^ Y[0];
			P[1] = Z[1] ^ Y[1];
			P[2] = Z[2] ^ Y[2];
			P[3] = (KeySboxi[A[0]] << 28)
					| (KeySboxi[A[1] + 16] << 24)
					| (KeySboxi[A[2] + 32] << 20)
					| (KeySboxi[A[3] + 48] << 16)
					| (KeySboxi[A[4] + 64] << 12)
					| (KeySboxi[A[5] + 80] << 8)
					| (KeySboxi[A[6] + 96] << 4)
					| (KeySboxi[A[7] + 112]);

			B[0] = P[0] ^ P[1] ^ P[2];
			B[1] = P[0] ^ P[3];
			B[2] = P[1] ^ P[3];
			B[3] = P[2] ^ P[3];

			return B;
		}

		/// <summary>
		/// C# masks a uint shift count to five bits, so with shift 0 the right shift by 32 acts as
		/// a shift by 0 and the result is r | r = r.
		/// </summary>
		private static UInt32 LeftLoopShift(UInt32 r, int shift)
		{
			return ((r << shift) | (r >> (32 - shift)));
		}

		private static UInt32 RightLoopShift(UInt32 r, int shift)
		{
			return ((r >> shift) | (r << (32 - shift)));
		}

		public virtual void Init(bool forEncryption, ICipherParameters parameters)
		{
			SM1KeyParameter sm1Parameters = parameters as SM1KeyParameter;
			if (sm1Parameters == null)
				throw new ArgumentException("invalid parameter passed to SM1 init - "
					+ Platform.GetTypeName(parameters), "parameters");

			LoopCount = sm1Parameters.LoopCount;
			Byte[] key = sm1Parameters.GetKey();

			// Fills the A and B seed fields that the expansion loops below read.
			GenerateVector(key, forEncryption);

			Aex = new UInt32[LoopCount + 1][];
			Bex = new UInt32[LoopCount + 1][];

			UInt32[] X = A;
			UInt32[] Y = B;

			// For LoopCount 8 this loop fills indices 0 to 4 and the next loop fills 5 to 8,
			// covering all LoopCount + 1 slots. Each step chains from the previous output, while
			// the fixed seeds B and A stay as second arguments.
			for (int i = 0; i <= (LoopCount / 2); i++)
			{
				Aex[i] = ExpandKeyG(X, B);
				Bex[i] = ExpandKeyGi(Y, A);
				X = Aex[i];
				Y = Bex[i];
			}

			// In the second half the roles swap: the Aex chain uses ExpandKeyGi and the Bex chain
			// uses ExpandKeyG.
			for (int i = (LoopCount / 2) + 1; i <= LoopCount; i++)
			{
				Aex[i] = ExpandKeyGi(X, B);
				Bex[i] = ExpandKeyG(Y, A);
				X = Aex[i];
				Y = Bex[i];
			}

			EncryptLoopKey = new UInt32[LoopCount + 1][];
			DecryptLoopKey = new UInt32[LoopCount + 1][];

			int halfLoop = LoopCount / 2;
			for (int i = 0; i < halfLoop; i++)
			{
				EncryptLoopKey[i] = Aex[i];
				// Decryption keys come from the opposite chain, rotated right per word by 1, 9, 17
				// and 25 bits through Ri.
				DecryptLoopKey[i] = Ri(Bex[i]);
			}

			// The middle index takes Aex for encryption and its Ri image for decryption. With
			// LoopCount 0, this is the only key and serves as the final XOR.
			DecryptLoopKey[halfLoop] = Ri(EncryptLoopKey[halfLoop] = Aex[halfLoop]);
			for (int i = halfLoop + 1; i <= LoopCount; i++)
			{
				EncryptLoopKey[i] = Bex[i];
				DecryptLoopKey[i] = Ri(Aex[i]);
			}
			IsEncryption = forEncryption;
		}

		public virtual string AlgorithmName
		{
			get { return "SM1"; }
		}

		public virtual bool IsPartialBlockOkay
		{
			get { return false; }
		}

		public virtual int GetBlockSize()
		{
			return BlockSize;
		}

		/// <summary>
		/// Rotates the four words left by 1, 9, 17 and 25 bits; Ri rotates right by the same
		/// amounts, so Ri(R(x)) returns x.
		/// </summary>
		private static UInt32[] R(UInt32[] X)
		{
			UInt32[] Z = new UInt32[4];

			Z[0] = LeftLoopShift(X[0], 1);
			Z[1] = LeftLoopShift(X[1], 9);
			Z[2] = LeftLoopShift(X[2], 17);
			Z[3] = LeftLoopShift(X[3], 25);

			return Z;
		}

		private static UInt32[] Ri(UInt32[] X)
		{
			UInt32[] Z = new UInt32[4];

			Z[0] = RightLoopShift(X[0], 1);
			Z[1] = RightLoopShift(X[1], 9);
			Z[2] = RightLoopShift(X[2], 17);
			Z[3] = RightLoopShift(X[3], 25);

			return Z;
		}

		private static UInt32[] J(UInt32[] X, UInt32[] K)
		{
			UInt32[] Z = new UInt32[4];

			Z[0] = X[0] ^ K[0];
			Z[1] = X[1] ^ K[1];
			Z[2] = X[2] ^ K[2];
			Z[3] = X[3] ^ K[3];

			return Z;
		}

		/// <summary>
		/// Each output word is the XOR of three input words, leaving out a different input word for
		/// each output.
		/// </summary>
		private static UInt32[] L(UInt32[] X)
		{
			UInt32[] Z = new UInt32[4];

			Z[0] = X[1] ^ X[2] ^ X[3];
			Z[1] = X[0] ^ X[1] ^ X[2];
			Z[2] = X[0] ^ X[1] ^ X[3];
			Z[3] = X[0] ^ X[2] ^ X[3];

			return Z;
		}

		private static UInt32[] S(UInt32[] X)
		{
			UInt32[] Z = new UInt32[4];

			// The int cast can make a word negative, but the & 0xff applied after the arithmetic
			// shift keeps every index within 0 to 255. Each byte is substituted in place.
			Z[0] = Sbox[(int)X[0] & 0xff]
					| (((UInt32)Sbox[(int)X[0] >> 8 & 0xff]) << 8)
					| (((UInt32)Sbox[(int)X[0] >> 16 & 0xff]) << 16)
					| (((UInt32)Sbox[(int)X[0] >> 24 & 0xff]) << 24);

			Z[1] = Sbox[(int)X[1] & 0xff]
					| (((UInt32)Sbox[(int)X[1] >> 8 & 0xff]) << 8)
					| (((UInt32)Sbox[(int)X[1] >> 16 & 0xff]) << 16)
					| (((UInt32)Sbox[(int)X[1] >> 24 & 0xff]) << 24);

			Z[2] = Sbox[(int)X[2] & 0xff]
					| (((UInt32)Sbox[(int)X[2] >> 8 & 0xff]) << 8)
					| (((UInt32)Sbox[(int)X[2] >> 16 & 0xff]) << 16)
					| (((UInt32)Sbox[(int)X[2] >> 24 & 0xff]) << 24);

			Z[3] = Sbox[(int)X[3] & 0xff]
					| (((UInt32)Sbox[(int)X[3] >> 8 & 0xff]) << 8)
					| (((UInt32)Sbox[(int)X[3] >> 16 & 0xff]) << 16)
					| (((UInt32)Sbox[(int)X[3] >> 24 & 0xff]) << 24);

			return Z;
		}

		public virtual int ProcessBlock(Byte[] input, int inOff, Byte[] output, int outOff)
		{
			if ((A == null) || (B == null))
			{
				throw new InvalidOperationException("SM1 not initialised");
			}

			Check.DataLength(input, inOff, BlockSize, "input buffer too short");
			Check.OutputLength(output, outOff, BlockSize, "output buffer too short");

			UInt32[] X = new UInt32[4];
		
			X[0] = Pack.BE_To_UInt32(input, inOff);
			X[1] = Pack.BE_To_UInt32(input, inOff + 4);
			X[2] = Pack.BE_To_UInt32(input, inOff + 8);
			X[3] = Pack.BE_To_UInt32(input, inOff + 12);

			if (IsEncryption)
			{
				X = R(X);

				for (int i = 0; i < LoopCount; i++)
				{
					// Each round applies, from the inside out, key XOR, then mixing, then
					// substitution, then mixing again, then rotation.
					X = R(L(S(L(J(X, EncryptLoopKey[i])))));
				}

				// The extra schedule entry at index LoopCount is used only for this final XOR.
				X = J(X, EncryptLoopKey[LoopCount]);
			}
			else
			{
				// The decryption path mirrors the encryption path but uses Ri and the decryption
				// schedule.
				X = Ri(X);

				for (int i = 0; i < LoopCount; i++)
				{
					X = Ri(L(S(L(J(X, DecryptLoopKey[i])))));
				}

				X = J(X, DecryptLoopKey[LoopCount]);
			}

			Pack.UInt32_To_BE(X[0], output, outOff);
			Pack.UInt32_To_BE(X[1], output, outOff + 4);
			Pack.UInt32_To_BE(X[2], output, outOff + 8);
			Pack.UInt32_To_BE(X[3], output, outOff + 12);

			return BlockSize;
		}

		/// <summary>
		/// Nothing is cleared, so the key schedules and direction stay as Init left them and blocks
		/// can keep being processed.
		/// </summary>
		public virtual void Reset()
		{
		}

	}
}
