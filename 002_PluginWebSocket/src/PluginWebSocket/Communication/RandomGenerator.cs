/*
 * Draws random integers of each width from one shared cryptographic generator. Each call fills a
 * fresh byte array of the type's size and reinterprets it with BitConverter. The bounded overloads
 * fold that value into a range with the remainder operator, taking the absolute value for signed
 * types.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;

namespace PluginWebSocket.Communication
{
    internal static class RandomGenerator
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly RNGCryptoServiceProvider _random = new();



        private static byte[] GetBytes(int size)
        {
            var bytes = new byte[size];
            _random.GetBytes(bytes);
            return bytes;
        }

        public static short GetInt16()
        {
            return BitConverter.ToInt16(GetBytes(2), 0);
        }

        /// <summary>
        /// For a positive maximum the result lies in 0..maximum-1; a maximum of zero throws
        /// DivideByZeroException from the remainder.
        /// </summary>
        public static short GetInt16(short maximum)
        {
            return Convert.ToInt16(Math.Abs(GetInt16() % maximum));
        }

        public static ushort GetUInt16()
        {
            return BitConverter.ToUInt16(GetBytes(2), 0);
        }

        public static ushort GetUInt16(ushort maximum)
        {
            return Convert.ToUInt16(GetUInt16() % maximum);
        }

        public static int GetInt32()
        {
            return BitConverter.ToInt32(GetBytes(4), 0);
        }

        public static int GetInt32(int maximum)
        {
            return Math.Abs(GetInt32() % maximum);
        }

        /// <summary>
        /// Both bounds are inclusive: for minimum 5 and maximum 10 the divisor is 6, the remainder
        /// lies in -5..5, its absolute value in 0..5, and the result in 5..10.
        /// </summary>
        public static int GetInt32(int minimum, int maximum)
        {
            return minimum + Math.Abs(GetInt32() % (maximum + 1 - minimum));
        }

        public static uint GetUInt32()
        {
            return BitConverter.ToUInt32(GetBytes(4), 0);
        }

        public static uint GetUInt32(uint maximum)
        {
            return GetUInt32() % maximum;
        }

        public static long GetInt64()
        {
            return BitConverter.ToInt64(GetBytes(8), 0);
        }

        public static long GetInt64(long maximum)
        {
            return Math.Abs(GetInt64() % maximum);
        }

        public static ulong GetUInt64()
        {
            return BitConverter.ToUInt64(GetBytes(8), 0);
        }

        public static ulong GetUInt64(ulong maximum)
        {
            return GetUInt64() % maximum;
        }
    }
}
