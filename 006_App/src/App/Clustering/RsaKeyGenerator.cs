/*
 * Derives an RSA key deterministically from a password. A nested HMAC-SHA256 generator keyed with
 * the password yields a repeatable byte stream. GenerateCandidate turns that stream into odd
 * numbers of the wanted size that pass a sieve over a static table of small primes, and
 * GeneratePrime runs Miller-Rabin rounds on them. GenerateRsaParameters picks two primes, computes
 * the private values with ModInverse and packs them big-endian. Every choice is drawn from one
 * generator in a fixed order, so the same password and size always give the same key.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace App.Clustering {
	public class RsaKeyGenerator {
		// List of the first 2048 primes, we use this to do an accelerated check for composite odd numbers.
		static ushort[] primes = new ushort[2048];

		/// <summary>
		/// Trial division against earlier primes up to nextPrimeSqrt. For i = 2 the candidate 5
		/// exceeds 4, so nextPrimeSqrt becomes 3 and the memo 9; 5 is divisible by neither 2 nor 3,
		/// so primes[2] = 5.
		/// </summary>
		static RsaKeyGenerator() {
			primes[0] = 2;
			primes[1] = 3;
			ushort nextPrimeIndexMemo = 4;						// Square of nextPrimeSqrt
			ushort nextPrimeSqrt = 2;							// Largest divisor that needs to be tried

			for (int i = 2; i < 2048; i++) {
				var nextPrimeToTry = (ushort)(primes[i - 1] + 2);
				if (nextPrimeToTry > nextPrimeIndexMemo) {
					nextPrimeSqrt++;
					nextPrimeIndexMemo = (ushort)(nextPrimeSqrt * nextPrimeSqrt);
				}
				bool divisible = true;
				while (divisible) {
					divisible = false;
					for (int j = 0; j < i; j++) {
						if (nextPrimeToTry % primes[j] == 0) {
							nextPrimeToTry += 2;
							divisible = true;
							break;
						}
						if (primes[j] > nextPrimeSqrt)
							break;
					}
				}
				primes[i] = nextPrimeToTry;
			}
		}

		// Returns the number of significant bits of a
		private static int MostSignificantBit (BigInteger a) {
			// ToByteArray is little-endian and may end with a zero sign byte, so zero bytes are
			// skipped from the top. For 5 there is one byte, 8 bits, minus five leading zeros,
			// which gives 3.
			var v = a.ToByteArray();
			int ix = v.Length - 1;
			while (ix >= 0) {
				if (v [ix] != 0)
					break;
				ix--;
			}
			if (ix < 0)
				return 0; // a == 0
			int bits = (ix + 1) * 8;
			for (int i = 7; i >= 0; i--) {
				if ((v [ix] & (1 << i)) != 0)
					break;
				bits--;
			}
			return bits;
		}
		private static int RoundsFromSize(int sz) {
			// Bigger candidates get fewer rounds; a 1024-bit half of a 2048-bit key falls in the
			// 850 to 1299 band and gets 3.
			if (!(sz < 1300))
				return 2;
			else if (!(sz < 850))
				return 3;
			else if (!(sz < 650))
				return 4;
			else if (!(sz < 550))
				return 5;
			else if (!(sz < 450))
				return 6;
			else if (!(sz < 400))
				return 7;
			else if (!(sz < 350))
				return 8;
			else if (!(sz < 300))
				return 9;
			else if (!(sz < 250))
				return 12;
			else if (!(sz < 200))
				return 15;
			else if (!(sz < 150))
				return 18;
			else
				return 27;
		}
		private static BigInteger GenerateCandidate(HmacRandomGenerator RNG, int Size) {
			while(true) {
				BigInteger n = RNG.NextBigInteger (Size, true, true);

				ushort[] C = new ushort[primes.Length];
				uint r = 0;
				uint MaxR = UInt32.MaxValue - primes [primes.Length - 1];
				for (int i = 1; i < primes.Length; i++)
					C [i] = (ushort)(n % primes [i]);
				bool exhausted = false;
				int ix = 1;
				while (ix < primes.Length) {
					// An offset survives only if n + r leaves a residue above 1 for every odd
					// table prime, so neither n + r nor n + r - 1 has that prime as a factor. Any
					// failure adds 2 to r and rechecks from the first odd prime, and MaxR keeps
					// C[ix] + r inside uint range.
					if ((C [ix] + r) % primes [ix] > 1) {
						ix++;
						continue;
					}
					// One of the small primes rejects this offset, add 2 more and start over
					r += 2;
					if (r > MaxR) {
						exhausted = true;
						break;
					}
					ix = 1;
				}
				if (!exhausted)
					return n + r;
			}
		}
		private static BigInteger GeneratePrime (HmacRandomGenerator RNG, int Size) {
			int RoundsNeeded = RoundsFromSize (Size);
			while (true) {
				BigInteger n = GenerateCandidate (RNG, Size);
				BigInteger n_1 = n - BigInteger.One;
				BigInteger e = n_1;
				int fact = 1;
				// Writes n - 1 as e times a power of two, with fact one above that power; n = 13
				// gives e = 3 and fact = 3.
				while (e.IsEven) {
					fact++;
					e >>= 1;
				}
				int k = RoundsNeeded;
				while (--k >= 0) {
					BigInteger v = RNG.NextBelow (n_1);
					if (v < 2 || v >= n_1) {
						// Generated number not in range, try again
						k += 1;
						continue;
					}
					BigInteger v2 = BigInteger.ModPow (v, e, n);
					if (v2 == BigInteger.One || v2 == n_1) {
						continue;
					}
					bool found = false;
					// Squaring to n - 1 passes the round. Hitting 1 first, or never reaching n -
					// 1, marks a witness and leaves k at 0 or more, so the candidate is dropped.
					for (int i=0; i<fact;i++) {
						v2 = BigInteger.ModPow (v2, 2, n);
						if (v2 == BigInteger.One) {
							break;
						} else if (v2 == n_1) {
							found = true;
							break;
						}
					}
					if (!found)
						// Witness found, the candidate is composite
						break;
				}
				if (k < 0) {
					// We made it through all of our tests and didn't fail once
					return n;
				}
			}
		}

		private static BigInteger ModInverse (BigInteger a, BigInteger n) {
			// Extended Euclid's Algorithm:
			BigInteger org = n;
			BigInteger t = 0;
			BigInteger newt = 1;
			// Extended Euclid tracking only the coefficient of a: ModInverse(3, 7) ends with t =
			// -2, which is shifted to 5, and 3 times 5 is 1 mod 7. The result is an inverse only
			// when a and n are coprime, which the gcd checks on E provide.
			while (a > 0) {
				BigInteger quotient = n / a;
				BigInteger tmp = a;
				a = n % tmp;
				n = tmp;
				tmp = newt;
				newt = t - quotient * tmp;
				t = tmp;
			}
			t %= org;
			if (t < 0)
				t = (t + org) % org;
			return t;
		}

		// Converts a BigInteger to a Big-Endian (see RFC RFC3447) byte [] at correct length
		private static byte [] ToBytes (BigInteger a, int sz) {
			// Reversal makes the bytes big-endian. Short results are left-padded with zeros, and
			// long ones, such as a 2048-bit value with its extra sign byte, lose leading bytes.
			// With 17 bits the length is 3 bytes, exactly the size of 65537.
			var b = a.ToByteArray ();
			Array.Reverse (b);
			int len = (sz + 7) / 8;
			if (b.Length == len) {
				// Fortunate case requires no modification
				return b;
			} else {
				var ret = new byte[len];
				if (b.Length < len) {
					Array.Copy (b, 0, ret, len - b.Length, b.Length);
				} else {
					Array.Copy (b, b.Length - len, ret, 0, len);
				}
				return ret;
			}
		}

		public static RSAParameters GenerateRsaParameters (byte [] passwordBytes, int keySize) {
			using (HmacRandomGenerator CR = new HmacRandomGenerator (passwordBytes)) {
				BigInteger E, p, q, m, d;

				// Odd sizes give p the extra bit: 2047 splits into 1024 and 1023, and 2048 splits
				// into two halves of 1024.
				int keyPartSize = (keySize + 1) / 2;
				int otherPartSize = keySize - keyPartSize;

				E = new BigInteger (65537);
				while (true) {
					p = GeneratePrime (CR, keyPartSize);
					m = p - BigInteger.One;
					if (BigInteger.GreatestCommonDivisor (m, E) == BigInteger.One)
						break;
				}
				while (true) {
					// Allow for the (incredibly small) chance that the same prime is generated
					int FailsafeCounter = 3;
					while (true) {
						q = GeneratePrime (CR, otherPartSize);
						if (q != p)
							break;
						if (--FailsafeCounter == 0)
							throw new Exception ("RSA key size too small");
					}

					d = q - BigInteger.One;
					if (BigInteger.GreatestCommonDivisor (d, E) == BigInteger.One)
						break;
				}
				// The swap makes P the larger prime while keeping m and d equal to P - 1 and Q - 1
				// for DP and DQ.
				if (p < q) {
					BigInteger tmp = p;
					p = q;
					q = tmp;

					tmp = m;
					m = d;
					d = tmp;
				}

				var n = p * q;
				var dF = ModInverse (E, m * d);

				return new RSAParameters () {
					Modulus = ToBytes(n, keySize),
					Exponent = ToBytes (E, 17),
					P = ToBytes (p, keyPartSize),
					Q = ToBytes (q, otherPartSize),
					DP = ToBytes (dF % m, keyPartSize),
					DQ = ToBytes (dF % d, otherPartSize),
					InverseQ = ToBytes (ModInverse (q, p), keyPartSize),
					D = ToBytes (dF, keySize)
				};
			}
		}

		/// <summary>
		/// Deterministic pseudo-random generator that chains HMAC-SHA256 blocks
		/// keyed with a password, so the same password always yields the same
		/// RSA key.
		/// </summary>
		private sealed class HmacRandomGenerator : IDisposable {
			byte[] mostRecentBlock;
			int remainderIx;

			HashAlgorithm hA;

			public HmacRandomGenerator(byte [] passwordBytes) {
				hA = new HMACSHA256 (passwordBytes);

				mostRecentBlock = hA.ComputeHash (new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
			}
			~HmacRandomGenerator () {
				this.Dispose(false);
			}
			public void Dispose() {
				this.Dispose (true);
				GC.SuppressFinalize (this);
			}
			private void Dispose (bool disposing) {
				if (hA != null) {
					hA.Dispose ();
					hA = null;
				}
				mostRecentBlock = null;
			}

			/// <summary>
			/// remainderIx counts the bytes of mostRecentBlock already handed out. From a fresh
			/// block, NextBytes(40) takes all 32 bytes, hashes the next block, takes 8 of it and
			/// leaves remainderIx at 8; NextBytes(10) then takes bytes 8 to 17 and leaves 18.
			/// Needing exactly what remains goes to the else branch, which rehashes, so no byte is
			/// given out twice.
			/// </summary>
			public byte[] NextBytes (int sz) {
				byte[] ret = new byte[sz];

				int ix = 0;

				// Previously generated a partial hash, fill the return buffer
				if (remainderIx != 0) {
					// Fill (and exit) because we will have something left over
					if (mostRecentBlock.Length - remainderIx > sz) {
						Array.Copy (mostRecentBlock, remainderIx, ret, 0, sz);
						remainderIx += sz;
						return ret;
					} else {
						// Copy only what we have left of the hash buffer into the return buffer
						Array.Copy (mostRecentBlock, remainderIx, ret, 0,
							mostRecentBlock.Length - remainderIx);
						ix += mostRecentBlock.Length - remainderIx;

						mostRecentBlock = hA.ComputeHash(mostRecentBlock);
						remainderIx = 0;
					}
				}

				// We are now normally aligned with the hash
				while (ix < sz) {
					int tail = sz - ix;
					if (mostRecentBlock.Length < tail) {
						// Cannot fill the return, just grab everything and loop back around to the top
						Array.Copy (mostRecentBlock, 0, ret, ix,
							mostRecentBlock.Length);
						ix += mostRecentBlock.Length;
						mostRecentBlock = hA.ComputeHash(mostRecentBlock);
					} else {
						// We can either exactly fill, or there is some of the mostRecentBlock remaining
						Array.Copy (mostRecentBlock, 0, ret, ix, tail);
						remainderIx = tail;
						break;
					}
				}

				return ret;
			}

			public BigInteger NextBigInteger (int bits, bool setMSB, bool setLSB) {
				if (bits <= 0)
					return BigInteger.Zero;
				// A spare bit is drawn so the top can be cleared and the value stays non-negative.
				// A request for 1024 bits draws 129 bytes and zeroes the last one; a request for
				// 1023 bits draws 128 and masks the last with 0x7F.
				var rndBuf = NextBytes ((bits + 8) / 8);
				// Little-endian byte array of at least the requested bits; adjust the top byte
				int unneeded = rndBuf.Length * 8 - bits;
				if (unneeded < 8)
					rndBuf [rndBuf.Length - 1] &= (byte) ((1 << 8-unneeded) - 1);
				else
					rndBuf [rndBuf.Length - 1] = 0; 
				// Sets the top two requested bits; when the top one is bit 0 of its byte, the
				// other is bit 7 of the byte below.
				if (setMSB) {
					int bitInByte = (bits - 1) % 8;
					int bigByteIx = (bits - 1) / 8;
					if (bitInByte > 0) {
						rndBuf [bigByteIx] |= (byte) (3 << (bitInByte - 1));
					} else {
						rndBuf [bigByteIx] |= (byte) 1;
						rndBuf [bigByteIx-1] |= (byte) 128;
					}
				}
				if (setLSB)
					rndBuf [0] |= (byte) 1; 
				return new BigInteger (rndBuf);
			}

			public BigInteger NextBelow (BigInteger limit) {
				var d = MostSignificantBit (limit);
				var rndBuffer = NextBigInteger (d, false, false);
				// A value with the limit's bit count can exceed it; halving brings it under
				// 2^(d-1), which is at most the limit.
				if (rndBuffer > limit)
					rndBuffer >>= 1;
				return rndBuffer;
			}
		}
	}
}
