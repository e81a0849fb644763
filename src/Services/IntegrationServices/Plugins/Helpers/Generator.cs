/*
 * Turns a Guid's first eight bytes into a decimal number zero-padded to at least 16 digits.
 */
using System;

namespace Get.Front.SoldaFen.Services.IntegrationServices.Plugins.Helpers
{
    public class Generator
    {
        public static string GenerateFiscalDriveNumber(Guid guid)
        {
            return BitConverter.ToUInt64(guid.ToByteArray(), 0).ToString("D16");
        }
    }
}
