/*
 * Checks a product's marking code against an online marking service and maps the result to a sale
 * decision. TryValidateMarkInCrpt sends one code through the plugin's API client and turns the
 * first returned stamp into a status and a user-facing message. GetCheckStatus and
 * ValidateMarkStatus offer a second path: the first picks a failure reason from a verified mark,
 * and the second collapses that reason into validated or forbidden. LogInnerExceptions writes an
 * exception chain to the plugin log.
 */
using Get.Front.SoldaFen.Models.DTOs;
using Newtonsoft.Json;
using Resto.Front.Api;
using Sentry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Get.Front.SoldaFen.Models.Helpers
{
    public class CrptHelper
    {
        public static bool TryValidateMarkInCrpt(LegalPerson legalPerson, MarkingProductExternalDataObject item, out MarkStatus markStatus, out string errorMessage, out VerifiedMark verifiedMark)
        {
            // Outputs are set before any early return, so callers always receive a status, a
            // non-null message and a mark object.
            markStatus = MarkStatus.notAvailable;
            errorMessage = string.Empty;
            verifiedMark = new VerifiedMark();

            // Without an active permissive mode and a non-empty token, no request is made and the
            // status stays notAvailable.
            if (legalPerson == null || !legalPerson.IsPermissiveModeActive || Guid.Empty.Equals(legalPerson.CrptToken))
                return false;

            // Only this item's single code is sent, so the first stamp in the reply is taken as
            // its answer.
            verifiedMark = SoldaFenPlugin.CrptApiClient.ValidateStamp(legalPerson.CrptToken, new Stamp()
            {
                Codes = new List<string>() { item.Cis },
                FiscalNumber = Generator.GenerateFiscalDriveNumber(SoldaFenPlugin.HostTerminalId)
            }, legalPerson.Hosts);

            // A missing, failed or empty reply still leaves the status at notAvailable with no
            // message, since the service's answer is unknown rather than negative. verifiedMark
            // may be null here.
            if (verifiedMark is null || verifiedMark.Code != 0 || !verifiedMark.StampsInfo.Any())
                return false;

            if (verifiedMark.StampsInfo.Any(x => x.ErrorCode != 0))
            {
                errorMessage = "Код маркировки не прошел валидацию.";
                markStatus = MarkStatus.forbidden;
                return false;
            }

            var mark = verifiedMark.StampsInfo[0];
            if (mark is not null)
            {
                // A stamp is sellable only if every flag agrees; the else-if branches below pick
                // the first matching reason in that order.
                if (mark.ExpireDate > DateTime.Now && mark.IsValid && mark.IsVerified && mark.IsFound && mark.IsRealizable && mark.IsUtilised && !mark.IsBlocked && !mark.IsSold)
                {
                    markStatus = MarkStatus.validated;
                    return true;
                }
                else if (mark.ExpireDate <= DateTime.Now)
                {
                    errorMessage = "Срок годности товара истек.";
                    markStatus = MarkStatus.forbidden;
                    return false;
                }
                else if (!mark.IsFound || !mark.IsUtilised || !mark.IsVerified || mark.IsSold)
                {
                    errorMessage = "Код маркировки не прошел проверку в честном знаке.";
                    markStatus = MarkStatus.forbidden;
                    return false;
                }
                else if (mark.IsBlocked)
                {
                    errorMessage = "Код маркировки запрещен к продаже по решению гос. органов.";
                    markStatus = MarkStatus.forbidden;
                    return false;
                }
            }

            // Reached when the stamp is null or fails only on IsValid or IsRealizable. It is
            // forbidden with an empty message.
            markStatus = MarkStatus.forbidden;
            return false;
        }

        /// <summary>
        /// Recursion logs one error line per level of the InnerException chain, outermost first.
        /// </summary>
        public static void LogInnerExceptions(Exception ex)
        {
            PluginContext.Log.Error("Произошла ошибка :" + ex.Message);
            if (ex.InnerException != null)
            {
                PluginContext.Log.Error("Раскрытие внутренней ошибки");
                LogInnerExceptions(ex.InnerException);
            }
        }

        public static OnlineCodeCheckStatusEnum GetCheckStatus(VerifiedMark mark)
        {
            // Each entry maps a reason to a test on the first stamp. The loop returns the first
            // test that holds, in enumeration order.
            var failConditions = new Dictionary<OnlineCodeCheckStatusEnum, Func<StampInfo, bool>>
            {
                { OnlineCodeCheckStatusEnum.CodeIsNotVerified, info => !info.IsValid || !info.IsVerified },
                { OnlineCodeCheckStatusEnum.CodeIsNotUtilised, info => !info.IsUtilised },
                { OnlineCodeCheckStatusEnum.IsSold, info => info.IsSold },
                { OnlineCodeCheckStatusEnum.CodeIsBlocked, info => info.IsBlocked },
                { OnlineCodeCheckStatusEnum.CodeIsNotRealizable, info => !info.IsRealizable },
                { OnlineCodeCheckStatusEnum.IsExpired, info => info.ExpireDate < DateTime.Now }
            };

            foreach (var condition in failConditions)
            {
                if (condition.Value(mark.StampsInfo.FirstOrDefault()))
                    return condition.Key;
            }

            return OnlineCodeCheckStatusEnum.IsAllowed;
        }

        /// <summary>
        /// A null input is forbidden. Every value not listed here, such as IsAllowed, is validated.
        /// </summary>
        public static MarkStatus ValidateMarkStatus(OnlineCodeCheckStatusEnum? codeCheckStatusEnum)
        {
            if (!codeCheckStatusEnum.HasValue)
                return MarkStatus.forbidden;

            switch (codeCheckStatusEnum.Value)
            {
                case OnlineCodeCheckStatusEnum.CodeIsNotVerified:
                case OnlineCodeCheckStatusEnum.CodeIsNotUtilised:
                case OnlineCodeCheckStatusEnum.IsSold:
                case OnlineCodeCheckStatusEnum.CodeIsBlocked:
                case OnlineCodeCheckStatusEnum.CodeIsNotRealizable:
                case OnlineCodeCheckStatusEnum.IsExpired:
                    return MarkStatus.forbidden;
                default:
                    return MarkStatus.validated;
            }
        }
    }
}
