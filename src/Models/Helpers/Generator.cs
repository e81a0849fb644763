/*
 * Turns a Guid into a decimal number string.
 */
using System;

namespace Get.Front.SoldaFen.Models.Helpers
{
    public class Generator
    {
        public static string GenerateFiscalDriveNumber(Guid guid)
        {
            // Reads the first eight bytes of the Guid as an unsigned 64-bit number, zero-padded to
            // at least 16 digits.
            return BitConverter.ToUInt64(guid.ToByteArray(), 0).ToString("D16");
        }
    }
}
