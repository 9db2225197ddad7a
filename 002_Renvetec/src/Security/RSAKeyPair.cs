using System;
using System.Collections.Generic;
using System.Numerics;

namespace Renvetec.Security
{
    /// <summary>
    /// An RSA public key: exponent e and modulus n as big-endian unsigned bytes, as they are
    /// sent in the key exchange with the System Manager.
    /// </summary>
    public class RSAPublicKey
    {
        public RSAPublicKey(byte[] e, byte[] n)
        {
            Exponent = e;
            Modulus = n;
        }

        public byte[] Exponent { get; private set; }
        public byte[] Modulus { get; private set; }
    }

    /// <summary>
    /// An RSA key pair: n = p * q, e * d = 1 (mod (p-1)(q-1)), p &gt; q and u = q^-1 (mod p), all as
    /// big-endian unsigned bytes. The System Manager's key exchange uses 256-bit keys, which the
    /// framework's RSA classes cannot make, so GenerateNew makes them here.
    /// </summary>
    public class RSAKeyPair
    {
        private const int PublicExponent = 65537;

        public RSAKeyPair(byte[] e, byte[] d, byte[] n, byte[] u, byte[] p, byte[] q)
        {
            PublicKey = new RSAPublicKey(e, n);
            D = d;
            U = u;
            P = p;
            Q = q;
        }

        public RSAPublicKey PublicKey { get; private set; }
        public byte[] D { get; private set; }
        public byte[] P { get; private set; }
        public byte[] Q { get; private set; }
        public byte[] U { get; private set; }

        /// <summary>
        /// Makes a key pair whose modulus has exactly <paramref name="bits"/> bits, with e = 65537,
        /// drawing every random number from <paramref name="random"/>.
        /// </summary>
        public static RSAKeyPair GenerateNew(int bits, Random random)
        {
            if (bits < 32) throw new ArgumentOutOfRangeException("bits", bits, "A key needs at least 32 bits.");
            if (random == null) throw new ArgumentNullException("random");

            BigInteger e = PublicExponent;
            int pBits = (bits + 1) / 2;
            int qBits = bits - pBits;

            while (true)
            {
                BigInteger p = GeneratePrime(pBits, random);
                BigInteger q = GeneratePrime(qBits, random);
                if (p == q) continue;
                if (p < q)
                {
                    BigInteger t = p;
                    p = q;
                    q = t;
                }

                BigInteger phi = (p - 1) * (q - 1);
                if (BigInteger.GreatestCommonDivisor(e, phi) != 1) continue;

                BigInteger n = p * q;
                BigInteger d = ModInverse(e, phi);
                BigInteger u = ModInverse(q, p);

                return new RSAKeyPair(ToBytes(e), ToBytes(d), ToBytes(n), ToBytes(u), ToBytes(p), ToBytes(q));
            }
        }

        private static readonly int[] SmallPrimes = GetSmallPrimes(1000);

        /// <summary>
        /// A probable prime of exactly <paramref name="bits"/> bits whose two top bits are set, so
        /// the product of two of them has the full length.
        /// </summary>
        private static BigInteger GeneratePrime(int bits, Random random)
        {
            byte[] buffer = new byte[(bits + 7) / 8 + 1];
            int topBit = (bits - 1) % 8;

            while (true)
            {
                random.NextBytes(buffer);
                buffer[buffer.Length - 1] = 0;                          // positive (little-endian)
                int last = buffer.Length - 2;
                buffer[last] &= (byte)((1 << (topBit + 1)) - 1);        // no bits above the length
                buffer[last] |= (byte)(1 << topBit);                    // top bit
                if (topBit > 0) buffer[last] |= (byte)(1 << (topBit - 1));
                else buffer[last - 1] |= 0x80;
                buffer[0] |= 1;                                         // odd

                BigInteger candidate = new BigInteger(buffer);
                if (IsProbablePrime(candidate, 40, random)) return candidate;
            }
        }

        /// <summary>
        /// Trial division by the primes below 1000, then Miller-Rabin with
        /// <paramref name="rounds"/> random bases (error below 4^-rounds).
        /// </summary>
        private static bool IsProbablePrime(BigInteger n, int rounds, Random random)
        {
            if (n < 2) return false;
            foreach (int prime in SmallPrimes)
            {
                if (n == prime) return true;
                if (n % prime == 0) return false;
            }

            BigInteger nMinusOne = n - 1;
            BigInteger odd = nMinusOne;
            int twos = 0;
            while (odd.IsEven)
            {
                odd >>= 1;
                twos++;
            }

            for (int round = 0; round < rounds; round++)
            {
                BigInteger a = RandomBelow(n - 3, random) + 2;          // 2 .. n-2
                BigInteger x = BigInteger.ModPow(a, odd, n);
                if (x == 1 || x == nMinusOne) continue;

                bool composite = true;
                for (int i = 1; i < twos; i++)
                {
                    x = BigInteger.ModPow(x, 2, n);
                    if (x == nMinusOne)
                    {
                        composite = false;
                        break;
                    }
                    if (x == 1) break;
                }
                if (composite) return false;
            }
            return true;
        }

        /// <summary>
        /// A uniform random number in 0 .. limit-1 (limit &gt; 0): random bytes cut to the length of
        /// limit, drawn again while too large.
        /// </summary>
        private static BigInteger RandomBelow(BigInteger limit, Random random)
        {
            byte[] bytes = limit.ToByteArray();                         // little-endian
            int top = bytes.Length - 1;
            while (top > 0 && bytes[top] == 0) top--;
            int mask = 1;
            while (mask < bytes[top]) mask = (mask << 1) | 1;

            byte[] buffer = new byte[top + 2];                          // the last byte stays 0: positive
            while (true)
            {
                random.NextBytes(buffer);
                buffer[top + 1] = 0;
                buffer[top] &= (byte)mask;
                BigInteger value = new BigInteger(buffer);
                if (value < limit) return value;
            }
        }

        private static BigInteger ModInverse(BigInteger value, BigInteger modulus)
        {
            BigInteger r0 = modulus, r1 = value % modulus;
            BigInteger t0 = 0, t1 = 1;
            while (r1 != 0)
            {
                BigInteger quotient = r0 / r1;
                BigInteger r = r0 - quotient * r1;
                r0 = r1;
                r1 = r;
                BigInteger t = t0 - quotient * t1;
                t0 = t1;
                t1 = t;
            }
            if (r0 != 1) throw new ArithmeticException("The value has no inverse.");
            return t0 < 0 ? t0 + modulus : t0;
        }

        /// <summary>
        /// Big-endian unsigned bytes without leading zeros.
        /// </summary>
        private static byte[] ToBytes(BigInteger value)
        {
            byte[] little = value.ToByteArray();
            int length = little.Length;
            while (length > 1 && little[length - 1] == 0) length--;

            byte[] result = new byte[length];
            for (int i = 0; i < length; i++) result[i] = little[length - 1 - i];
            return result;
        }

        private static int[] GetSmallPrimes(int limit)
        {
            bool[] composite = new bool[limit];
            List<int> primes = new List<int>();
            for (int i = 2; i < limit; i++)
            {
                if (composite[i]) continue;
                primes.Add(i);
                for (int j = i * i; j < limit; j += i) composite[j] = true;
            }
            return primes.ToArray();
        }
    }
}
