/*
 * Lists the possible results of an online marking-code check as fixed numbers from 0 to 8, with
 * IsAllowed as zero.
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.Helpers.Enums
{
    public enum OnlineCodeCheckStatusEnum
    {
        IsAllowed = 0,
        CodeIsNotFound = 1,
        CodeIsNotUtilised = 2,
        CodeIsNotVerified = 3,
        IsSold = 4,
        CodeIsBlocked = 5,
        CodeIsNotRealizable = 6,
        IsExpired = 7,
        PriceIsNotCorrected = 8,
    }
}
