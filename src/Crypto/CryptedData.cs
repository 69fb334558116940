/*
 * Defines the binary header that precedes encrypted payloads and the helpers that turn it into
 * bytes and back. The header holds a mark byte, a version byte and two 256-byte fields with the
 * RSA-encrypted symmetric key and IV. Sequential marshalling fixes its layout, so field order and
 * sizes are part of the format. Readers derive from this class to reuse the header parsing and
 * check.
 */
using System;
using System.Runtime.InteropServices;

namespace Server.Services.Crypto {
    public class CryptedData {
        public const byte Mark = 0x03;
        public const byte Version = 0;

        /// <summary>
        /// With sequential layout the header marshals to 2 + 256 + 256 = 514 bytes; 256 bytes is
        /// the ciphertext size of the 2048-bit RSA key that decrypts these fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        protected class CryptedFileHeader : SerrializedStruct<CryptedFileHeader> {
            public byte Mark = CryptedData.Mark;
            public byte Version = CryptedData.Version;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] CryptedRijndaelKey = new byte[256];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] CryptedRijndaelIV = new byte[256];
        }
        [StructLayout(LayoutKind.Sequential)]
        protected class SerrializedStruct<T> {
            public static int TypeSize() {
                return Marshal.SizeOf(typeof(T));
            }

            /// <summary>
            /// Copies the fields out through an unmanaged buffer; the finally block frees that
            /// buffer even when marshalling fails.
            /// </summary>
            public byte[] ToArray() {
                int size = Marshal.SizeOf(this);
                byte[] arr = new byte[size];

                IntPtr ptr = IntPtr.Zero;
                try {
                    ptr = Marshal.AllocHGlobal(size);
                    Marshal.StructureToPtr(this, ptr, true);
                    Marshal.Copy(ptr, arr, 0, size);
                } finally {
                    Marshal.FreeHGlobal(ptr);
                }

                return arr;
            }

            /// <summary>
            /// Only the first TypeSize bytes are read, so trailing payload is ignored; shorter
            /// arrays are rejected.
            /// </summary>
            public static T FromArray(byte[] array) {
                int size = Marshal.SizeOf(typeof(T));

                if (array.Length < size) {
                    throw new System.Exception("Wrong size of array");
                }

                IntPtr ptr = IntPtr.Zero;
                try {
                    ptr = Marshal.AllocHGlobal(size);
                    Marshal.Copy(array, 0, ptr, size);
                    return (T)Marshal.PtrToStructure(ptr, typeof(T));
                } finally {
                    Marshal.FreeHGlobal(ptr);
                }
            }
        }


        /// <summary>
        /// Computed once when the type is initialized and used as the offset where the payload
        /// starts.
        /// </summary>
        public static readonly int headerSize = SerrializedStruct<CryptedFileHeader>.TypeSize();

        protected static bool IsValid(CryptedFileHeader header) {
            return (header != null) && (header.Mark == Mark) && (header.Version == Version);
        }

        /// <summary>
        /// Requires at least one byte after the header, e.g. a 514-byte input returns false without
        /// being parsed.
        /// </summary>
        public static bool HasValidHeader(byte[] data) {
            if (data.Length <= headerSize) {
                return false;
            }
            CryptedFileHeader header = CryptedFileHeader.FromArray(data);
            return IsValid(header);
        }
    }
}
