/*
 * Adds Write overloads for eight numeric types that by default reverse the bytes BitConverter
 * gives before writing them. BitConverter uses the host's native order, so on a little-endian host
 * the default output is big-endian. Passing invertEndian false falls back to BinaryWriter's own
 * little-endian Write.
 */
using System;
using System.IO;

namespace System.IO
{
    /// <summary>
    /// Instance Write methods win overload resolution, so writer.Write(x) with one argument never
    /// reaches these. They run only when invertEndian is passed or the class is called statically.
    /// </summary>
    internal static class BinaryWriterExtensions
    {
        /// <summary>
        /// Example: 1.0 has native little-endian bytes 00 00 00 00 00 00 F0 3F and is written as 3F
        /// F0 00 00 00 00 00 00.
        /// </summary>
        public static void Write(this BinaryWriter writer, double value, bool invertEndian = true)
        {
            if (invertEndian)
            {
                WriteInvertedBytes(writer, BitConverter.GetBytes(value));
            }
            else
            {
                writer.Write(value);
            }
        }

        public static void Write(this BinaryWriter writer, short value, bool invertEndian = true)
        {
            if (invertEndian)
            {
                WriteInvertedBytes(writer, BitConverter.GetBytes(value));
            }
            else
            {
                writer.Write(value);
            }
        }

        /// <summary>
        /// Example: 0x01020304 gives 04 03 02 01 on a little-endian host and is written as 01 02 03
        /// 04.
        /// </summary>
        public static void Write(this BinaryWriter writer, int value, bool invertEndian = true)
        {
            if (invertEndian)
            {
                WriteInvertedBytes(writer, BitConverter.GetBytes(value));
            }
            else
            {
                writer.Write(value);
            }
        }

        public static void Write(this BinaryWriter writer, long value, bool invertEndian = true)
        {
            if (invertEndian)
            {
                WriteInvertedBytes(writer, BitConverter.GetBytes(value));
            }
            else
            {
                writer.Write(value);
            }
        }

        public static void Write(this BinaryWriter writer, float value, bool invertEndian = true)
        {
            if (invertEndian)
            {
                WriteInvertedBytes(writer, BitConverter.GetBytes(value));
            }
            else
            {
                writer.Write(value);
            }
        }

        public static void Write(this BinaryWriter writer, ushort value, bool invertEndian = true)
        {
            if (invertEndian)
            {
                WriteInvertedBytes(writer, BitConverter.GetBytes(value));
            }
            else
            {
                writer.Write(value);
            }
        }

        public static void Write(this BinaryWriter writer, uint value, bool invertEndian = true)
        {
            if (invertEndian)
            {
                WriteInvertedBytes(writer, BitConverter.GetBytes(value));
            }
            else
            {
                writer.Write(value);
            }
        }

        public static void Write(this BinaryWriter writer, ulong value, bool invertEndian = true)
        {
            if (invertEndian)
            {
                WriteInvertedBytes(writer, BitConverter.GetBytes(value));
            }
            else
            {
                writer.Write(value);
            }
        }

        /// <summary>
        /// Reverses the array in place, touching only the fresh array each caller gets from
        /// GetBytes, then writes every byte of it.
        /// </summary>
        private static void WriteInvertedBytes(this BinaryWriter writer, byte[] buffer)
        {
            Array.Reverse(buffer);

            writer.Write(buffer);
        }
    }
}
