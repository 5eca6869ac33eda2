using System;

namespace ScheduleDedicatedServerClientMod
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// The 4-byte little-endian form of the value, as Message_VoiceData writes its header.
        /// </summary>
        public static byte[] Bytes(this int value)
        {
            return BitConverter.GetBytes(value);
        }

        /// <summary>
        /// Reads back the 4-byte form written by Bytes, starting at the given offset.
        /// </summary>
        public static int Integer(this byte[] bytes, int offset)
        {
            return BitConverter.ToInt32(bytes, offset);
        }
    }
}
