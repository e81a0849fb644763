/*
 * Turns one CodeCheck into a TsPiotValidateResponse whose Status is the first rule that fails,
 * falling back to ValidationError. The result starts from the check's request metadata, and each
 * outcome is a with-copy that changes only Status and, for price limits, CorrectionPrice. Offline
 * checks stop at the blocked flag; online checks walk the flags, expiry, ownership and group ids,
 * then compare Mrp and Smp with the matching order line's price.
 */
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models.Enums;
using System;
using System.Linq;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models;
using Resto.Front.Api.Data.Orders;

namespace Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Helpers;

public class Validator
{
    public static TsPiotValidateResponse Validate(CodeCheck checkResponse, IOrder order, Guid orderProductId)
    {
        // Only a null check throws; any other unusable input yields ValidationError.
        if (checkResponse == null) throw new ArgumentNullException(nameof(checkResponse));

        var validatedResponse = new TsPiotValidateResponse
        {
            Status = ValidateStatus.ValidationError,
            ReqId = checkResponse.ReqId,
            ReqTimestamp = checkResponse.ReqTimeStamp,
            Inst = checkResponse.Inst,
            Version = checkResponse.Version
        };

        // A nonzero Code means the whole check failed, so no mark data is read.
        if (checkResponse.Code != 0)
            return validatedResponse;

        // Only the first mark is judged; a null or empty list ends as ValidationError.
        var markingCode = checkResponse.MarkingCodesInfo?.FirstOrDefault();

        if (markingCode == null)
            return validatedResponse;

        // An ErrorCode that is not a ValidateStatus member is read as ValidationError, so the
        // comparison below never sees an undefined enum value and the mark is refused.
        var markingStatus = (ValidateStatus)(Enum.IsDefined(typeof(ValidateStatus), markingCode.ErrorCode)
            ? markingCode.ErrorCode
            : (int)ValidateStatus.ValidationError);

        // A defined non-Ok error code becomes the Status unchanged.
        if (markingStatus != ValidateStatus.Ok)
            return validatedResponse with { Status = markingStatus };

        IOrderProductItem orderProduct = null;
        // Deleted lines are skipped; with an empty id or a null order, orderProduct stays null and
        // the Mrp and Smp checks below do not apply.
        if (!orderProductId.Equals(Guid.Empty) && order != null)
        {
            orderProduct = order.Items.OfType<IOrderProductItem>().FirstOrDefault(i => !i.Deleted && i.Id == orderProductId);
        }

        // Offline results return here either way, so only online results reach the detailed
        // checks.
        if (markingCode?.IsBlocked == true)
        {
            if (checkResponse.IsCheckedOffline)
                return validatedResponse with { Status = ValidateStatus.OfflineMarkBlocked };
        }
        else
        {
            if (checkResponse.IsCheckedOffline)
                return validatedResponse with { Status = ValidateStatus.OfflineMarkOk };
        }

        if (!checkResponse.IsCheckedOffline)
        {
            // The first matching rule wins: a mark that is both invalid and sold reports
            // MarkNotValid.
            if (markingCode is { IsFound: false })
                return validatedResponse with { Status = ValidateStatus.MarkNotFound };
            if (markingCode is { IsValid: false })
                return validatedResponse with { Status = ValidateStatus.MarkNotValid };
            if (markingCode is { IsVerified: false })
                return validatedResponse with { Status = ValidateStatus.MarkNotVerified };
            if (markingCode is { IsRealizable: false })
                return validatedResponse with { Status = ValidateStatus.MarkNotRealizable };
            if (markingCode is { IsUtilised: false })
                return validatedResponse with { Status = ValidateStatus.MarkNotUtilised };
            if (markingCode is { IsBlocked: true })
                return validatedResponse with { Status = ValidateStatus.MarkBlocked };
            if (markingCode is { IsSold: true })
                return validatedResponse with { Status = ValidateStatus.MarkSold };
            // DateTime.MinValue means no date; otherwise expiry is compared with local time, so a
            // date one second in the past fails.
            if (markingCode is { ExpireDate: var expireDate } && expireDate != DateTime.MinValue && expireDate < DateTime.Now)
                return validatedResponse with { Status = ValidateStatus.ExpirationDateInvalid };
            if (markingCode is { IsOwner: false, IsTracking: true })
                return validatedResponse with { Status = ValidateStatus.MarkIsNotOwner };
            // Null GroupIds pass; the mark fails only when it is not owned, not flagged gray zone
            // and lists group 3.
            if (markingCode is { IsOwner: false, IsGrayZone: false, GroupIds: var groupIds } && groupIds?.Contains(3) == true)
                return validatedResponse with { Status = ValidateStatus.MarkGrayZone };
            
            var mrpIkpu = markingCode.Mrp;
            // Mrp 15000 with a price of 160 gives 150.00 < 160, so the result is
            // MrpValidationError with CorrectionPrice 150.00; a zero Mrp skips this check.
            if (mrpIkpu != 0 && orderProduct != null && mrpIkpu / 100m < orderProduct.Price)
                return validatedResponse with { Status = ValidateStatus.MrpValidationError, CorrectionPrice = mrpIkpu / 100m };
            
            var smpIkpu = markingCode.Smp;
            // Smp 12000 with a price of 100 gives 120.00 > 100, so the result is
            // SmpValidationError with CorrectionPrice 120.00.
            if (smpIkpu != 0 && orderProduct != null && smpIkpu / 100m > orderProduct.Price)
                return validatedResponse with { Status = ValidateStatus.SmpValidationError, CorrectionPrice = smpIkpu / 100m };
        }

        return validatedResponse with
        {
            Status = ValidateStatus.Ok,
            Inst = checkResponse.Inst,
            Version = checkResponse.Version,
            ReqId = checkResponse.ReqId,
            ReqTimestamp = checkResponse.ReqTimeStamp
        };
    }
}
