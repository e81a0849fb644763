/*
 * Validator.Validate is checked on a check that holds one marking code. Check builds a code whose
 * flags all pass, applies a single change to it and returns the status. So each assertion shows
 * which field alone decides the result, both online and offline.
 */
using System;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Helpers;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models.Enums;
using Xunit;

namespace Get.Front.SoldaFen.Tests
{
    public class ValidatorTests
    {
        private static ValidateStatus Check(Action<MarkingCodeInfo> change, bool offline = false)
        {
            // A baseline that passes every online test. ExpireDate is set to MinValue, which
            // counts as having no expiry date.
            var code = new MarkingCodeInfo
            {
                IsFound = true, IsValid = true, IsVerified = true, IsRealizable = true, IsUtilised = true,
                IsOwner = true, ExpireDate = DateTime.MinValue
            };
            change(code);
            // The request id is set to a non-empty value, and the other two arguments are left
            // empty.
            return Validator.Validate(new CodeCheck { MarkingCodesInfo = new[] { code }, IsCheckedOffline = offline, ReqId = "r" },
                null, Guid.Empty).Status;
        }

        [Fact]
        public void TsPiotReplyDecidesTheSaleStatus()
        {
            // No expiry date in the reply means no expiry.
            Assert.Equal(ValidateStatus.Ok, Check(_ => { }));
            Assert.Equal(ValidateStatus.MarkSold, Check(x => x.IsSold = true));
            // A date from yesterday counts as expired.
            Assert.Equal(ValidateStatus.ExpirationDateInvalid, Check(x => x.ExpireDate = DateTime.Now.AddDays(-1)));
            // A code that is not the seller's and is also tracked is refused as not owned.
            Assert.Equal(ValidateStatus.MarkIsNotOwner, Check(x => { x.IsOwner = false; x.IsTracking = true; }));
            // An error code that no status names refuses the mark.
            Assert.Equal(ValidateStatus.ValidationError, Check(x => x.ErrorCode = 99));
            // Offline checks only look at the blocked flag.
            Assert.Equal(ValidateStatus.OfflineMarkOk, Check(x => x.IsSold = true, offline: true));
            Assert.Equal(ValidateStatus.OfflineMarkBlocked, Check(x => x.IsBlocked = true, offline: true));
        }
    }
}
