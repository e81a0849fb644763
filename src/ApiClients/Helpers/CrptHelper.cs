/*
 * Validates a marking code for a legal person before it joins an order. The legal person's
 * permissive mode picks the route: TOKEN calls the CRPT client's ValidateStamp, and any other mode
 * calls the TS PIOT client's CheckCodes. Both routes first reject a code already stored in the
 * order's "LanroVel_MarkingProducts" external data. They then map the remote answer to a
 * MarkStatus and a boolean, which ValidateCis packs into a ValidateResponse. On the TS PIOT route,
 * a price mismatch goes to HandlePriceCorrection, and the mark passes only if the order line's
 * price is changed; the GetCheckStatus overloads translate either kind of result into an
 * OnlineCodeCheckStatusEnum.
 */
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.Helpers.Enums;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models.Enums;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Helpers;
using Get.Front.SoldaFen.Services.IikoServices;
using Get.Front.SoldaFen.Services.IikoServices.Enums;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Get.Front.SoldaFen.Services.IntegrationServices.Plugins.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Get.Front.SoldaFen.ApiClients.Helpers
{
    public class CrptHelper
    {
        /// <summary>
        /// The returned bool always equals the IsValid of the returned response. The os argument is
        /// used only on the TS PIOT route, for messages and price changes.
        /// </summary>
        public static (bool isValid, ValidateResponse validateResponse) ValidateCis(LegalPerson legalPerson, string cis, bool isPermissiveModeActive, IOrder order = null, Guid orderProductId = default, IOperationService os = null)
        {
            os ??= PluginContext.Operations;

            // With no legal person no route can be chosen, so the status is NotAvailable rather
            // than Forbidden.
            if (legalPerson == null)
            {
                var result =  new ValidateResponse()
                {
                    IsValid = false, 
                    MarkStatus = MarkStatus.NotAvailable
                };

                return (false, result);
            }

            // Only TOKEN selects CRPT; every other PermissiveMode value falls through to TS PIOT.
            if (legalPerson.PermissiveMode.Equals(PermissiveModeType.TOKEN))
            {
                var isMarkValid = TryValidateProductInCrpt(legalPerson, cis, isPermissiveModeActive, order, out var markStatus, out var errorMessage, out var verifiedMark);

                var result = new ValidateResponse()
                {
                    IsValid = isMarkValid,
                    ReqId = verifiedMark?.ReqId,
                    MarkStatus = markStatus,
                    Response = verifiedMark,
                    ResponseType = PermissiveModeType.TOKEN,
                    Message = errorMessage
                };

                return (isMarkValid, result);
            }

            // ReqId and Message can be read without a null check because
            // TryValidateProductInTsPiot sets its response out value to a non-null object on every
            // path.
            var tsPiotIsValid = TryValidateProductInTsPiot(legalPerson, cis, isPermissiveModeActive, order, orderProductId, os, out var tsPiotMarkStatus, out var tsPiotValidateResponse);

            var tsPiotResult = new ValidateResponse()
            {
                IsValid = tsPiotIsValid,
                ReqId = tsPiotValidateResponse.ReqId,
                MarkStatus = tsPiotMarkStatus,
                Response = tsPiotValidateResponse,
                ResponseType = PermissiveModeType.TS_PIOT,
                Message = tsPiotValidateResponse.Message
            };

            return (tsPiotIsValid, tsPiotResult);
        }


        /// <summary>
        /// Returns true only when the first returned stamp passes every check. The out values are
        /// set first, so an early return leaves NotAvailable, an empty message and an empty
        /// VerifiedMark unless a later step changes them.
        /// </summary>
        public static bool TryValidateProductInCrpt(LegalPerson legalPerson, string cis, bool isPermissiveModeActive, IOrder order, out MarkStatus markStatus, out string errorMessage, out VerifiedMark verifiedMark)
        {
            markStatus = MarkStatus.NotAvailable;
            errorMessage = string.Empty;
            verifiedMark = new VerifiedMark();

            if (!isPermissiveModeActive || Guid.Empty.Equals(legalPerson.CrptToken))
            {
                return false;
            }

            // Missing external data counts as an empty list. The match uses exact string equality,
            // so the same code scanned twice is refused as Forbidden.
            if (order != null && (IikoService.TryGetExternalData<List<MarkingProductExternalDataObject>>(order, "LanroVel_MarkingProducts") ?? new List<MarkingProductExternalDataObject>()).Any(x => x.Cis.Equals(cis)))
            {
                markStatus = MarkStatus.Forbidden;
                errorMessage = "Данный код маркировки уже добавлен в заказ. Отсканируйте другой код.";
                return false;
            }

            // Sends a request with a single code and a fiscal number generated from the host
            // terminal id.
            verifiedMark = SoldaFenPlugin.CrptApiClientInstance.ValidateStamp(legalPerson.CrptToken, new Stamp()
            {
                Codes = new List<string>()
                {
                    cis
                },
                FiscalNumber = Generator.GenerateFiscalDriveNumber(SoldaFenPlugin.HostTerminalId)
            }, legalPerson.Hosts);

            // A null answer, a nonzero Code or an empty stamp list return false while the status
            // stays NotAvailable, not Forbidden.
            if (verifiedMark == null || verifiedMark.Code != 0 || !verifiedMark.StampsInfo.Any())
            {
                return false;
            }

            // A nonzero ErrorCode on any stamp forbids the code, even though only one code was
            // sent.
            if (verifiedMark.StampsInfo.Any(x => x.ErrorCode != 0))
            {
                errorMessage = "Код маркировки не прошел валидацию.";
                markStatus = MarkStatus.Forbidden;
                return false;
            }

            var markInfo = verifiedMark.StampsInfo[0];

            if (markInfo != null) {
				// All eight conditions must hold: the mark must be utilised and must not be sold
				// or blocked.
				if (markInfo.ExpireDate > DateTime.Now && markInfo.IsValid && markInfo.IsVerified && markInfo.IsFound && markInfo.IsRealizable && markInfo.IsUtilised && !markInfo.IsBlocked && !markInfo.IsSold ) {
					markStatus = MarkStatus.Validated;
					return true;
				}

				// The rejections run in this order, so a mark that is both expired and blocked
				// reports expiry.
				if (markInfo.ExpireDate <= DateTime.Now) {
					errorMessage = "Срок годности товара истек.";
					markStatus = MarkStatus.Forbidden;
					return false;
				}

				if (!markInfo.IsFound || !markInfo.IsUtilised || !markInfo.IsVerified || markInfo.IsSold) {
					errorMessage = "Код маркировки не прошел проверку в Честном знаке.";
					markStatus = MarkStatus.Forbidden;
					return false;
				}

				if (markInfo.IsBlocked) {
					errorMessage = "Товар запрещен к продаже по решению гос. органов.";
					markStatus = MarkStatus.Forbidden;
                    
					return false;
				}
			}

            // Reached when the first stamp is null, or when it fails only a test no branch above
            // names. For example, a found, verified, utilised mark with IsValid false ends here as
            // Forbidden with no message.
            markStatus = MarkStatus.Forbidden;
            return false;
        }
		/// <summary>
		/// Any exception makes the result false. For example, the ArgumentNullException that
		/// HandlePriceCorrection throws for a missing line ends here, with markStatus still
		/// NotAvailable.
		/// </summary>
		public static bool TryValidateProductInTsPiot(LegalPerson legalPerson, string cis, bool isPermissiveModeActive, IOrder order, Guid orderProductId, IOperationService os, out MarkStatus markStatus, out TsPiotValidateResponse tsPiotValidateResponse)
		{
            markStatus = MarkStatus.NotAvailable;
            // Early returns before a TS PIOT answer keep this default response with Status Ok,
            // even though they return false.
            tsPiotValidateResponse = new TsPiotValidateResponse() { Status = ValidateStatus.Ok };
			try
			{
				// The empty-token clause applies only in TOKEN mode. ValidateCis sends only other
				// modes here, so on that path only an inactive permissive mode stops the check.
				if (!isPermissiveModeActive || (Guid.Empty.Equals(legalPerson.CrptToken) && legalPerson.PermissiveMode == PermissiveModeType.TOKEN))
				{
					return false;
				}

				// Same duplicate test as the CRPT route, but it is reported through the
				// AlreadyScannedMark status.
				if ((order != null) && (IikoService.TryGetExternalData<List<MarkingProductExternalDataObject>>(order, "LanroVel_MarkingProducts") ?? new List<MarkingProductExternalDataObject>()).Any(x => x.Cis.Equals(cis)))
				{
					markStatus = MarkStatus.Forbidden;
                	tsPiotValidateResponse = new TsPiotValidateResponse() {Status = ValidateStatus.AlreadyScannedMark};
					return false;
				}

				var clientInfo = new ClientInfo()
				{
					Id = "YOUR_TS_PIOT_CLIENT_ID",
					Name = "LanroVelIikoPlugin",
					Version = SoldaFenPlugin.PluginVersion,
					Token = legalPerson.CrptToken.ToString()
				};

				var request = new CodeCheckRequest(cis, clientInfo);
				var tsPiotCodeCheckResult = SoldaFenPlugin.TsPiotApiClientInstance.CheckCodes(request);

				// A null result skips the mapping below, so markStatus stays NotAvailable and the
				// result is the CanBeSold value of the default response.
				if (tsPiotCodeCheckResult != null)
				{
					// Code 203 is accepted at once as Validated, without reading CodeChecks.
					if (tsPiotCodeCheckResult.Code == 203)
					{
						markStatus = MarkStatus.Validated;

						return true;
					}

					// A nonzero code with no checks is a ValidationError and leaves NotAvailable.
					// A nonzero code that comes with checks still goes on to validate the first
					// check.
					if (tsPiotCodeCheckResult.Code != 0 && (tsPiotCodeCheckResult.CodeChecks == null || tsPiotCodeCheckResult.CodeChecks.Count == 0))
					{
						tsPiotValidateResponse = new TsPiotValidateResponse()
						{
							Status = ValidateStatus.ValidationError
						};

						return false;
					}

					// Only the first code check is validated, against the order and order line. A
					// missing check or a null result both become ValidationError.
					tsPiotValidateResponse = tsPiotCodeCheckResult.CodeChecks?.FirstOrDefault()?.Validate(order, orderProductId) ?? new TsPiotValidateResponse { Status = ValidateStatus.ValidationError };

					switch (tsPiotValidateResponse.Status)
					{
						case ValidateStatus.Ok:
						case ValidateStatus.OfflineMarkOk:
								markStatus = MarkStatus.Validated;
								break;
						case ValidateStatus.MrpValidationError:
							// Without an order line id no price can be corrected, so a mismatch is
							// Forbidden. These two cases return the status comparison directly
							// instead of CanBeSold.
							markStatus = orderProductId.Equals(Guid.Empty) ? MarkStatus.Forbidden : HandlePriceCorrection(ValidateStatus.MrpValidationError, tsPiotValidateResponse, order, orderProductId, os);

							return markStatus.Equals(MarkStatus.Validated);
						case ValidateStatus.SmpValidationError:
							markStatus = orderProductId.Equals(Guid.Empty) ? MarkStatus.Forbidden : HandlePriceCorrection(ValidateStatus.SmpValidationError, tsPiotValidateResponse, order, orderProductId, os);
							
							return markStatus.Equals(MarkStatus.Validated);
						default:
							markStatus = MarkStatus.Forbidden;
							break;
					}
				}
				// For Ok, OfflineMarkOk and the default case, the result comes from CanBeSold, not
				// from markStatus, so the two can disagree.
				return tsPiotValidateResponse.CanBeSold;
			}
			catch (TimeoutException ex)
			{
				// The timeout warning goes through PluginContext.Operations, not the os passed in,
				// and stays on screen for five seconds.
				PluginContext.Log.Error($"Таймаут при валидации кода маркировки {ex}");
				PluginContext.Operations.AddWarningMessage("Модуль для работы с ТС ПИоТ не отвечает ( или недоступен). Проверьте доступность модуля и подключение к Честному Знаку", "PrivoRio", TimeSpan.FromSeconds(5));
				return false;
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error($"Ошибка при валидации кода маркировки {ex}");
				return false;
			}
		}

        /// <summary>
        /// Always shows the status description as an error first. A null order returns Validated
        /// with no correction, and the result is Validated otherwise only when ChangeProductPrice
        /// reports success.
        /// </summary>
        private static MarkStatus HandlePriceCorrection(ValidateStatus status, TsPiotValidateResponse tsPiotValidateResponse, IOrder order, Guid orderProductId, IOperationService os)
        {
            os.AddErrorMessage(status.GetDescription() ?? "", "PrivoRio", TimeSpan.FromSeconds(5));

            if (order == null)
            {
                PluginContext.Log.Info("order - null. Корректировка стоимости при валидации кода маркировки невозможна");
                return MarkStatus.Validated;
            }

            // Deleted lines are skipped, so a line with the matching id but Deleted set counts as
            // missing and triggers the exception below.
            var orderProduct = order.Items.OfType<IOrderProductItem>().FirstOrDefault(p => !p.Deleted && p.Id == orderProductId);

            if (orderProduct == null)
            {
                throw new ArgumentNullException(nameof(orderProduct), "Не удалось найти продукт в заказе");
            }

            // The new price is the CorrectionPrice carried by the validation response.
            var isChangeProductPriceSuccessful = IikoService.ChangeProductPrice(tsPiotValidateResponse.CorrectionPrice, orderProduct, order, os);

            if (!isChangeProductPriceSuccessful)
            {
                return MarkStatus.Forbidden;
            }

            return MarkStatus.Validated;
        }

        /// <summary>
        /// Several statuses share a result: Ok and OfflineMarkOk give IsAllowed, and MarkNotValid
        /// and MarkNotVerified give CodeIsNotVerified. Any unlisted status, such as ValidationError
        /// or MrpValidationError, falls to CodeIsBlocked.
        /// </summary>
        public static OnlineCodeCheckStatusEnum GetCheckStatus(ValidateStatus status)
        {
            switch (status)
            {
                case ValidateStatus.Ok:
                    return OnlineCodeCheckStatusEnum.IsAllowed;
                case ValidateStatus.MarkNotValid:
                    return OnlineCodeCheckStatusEnum.CodeIsNotVerified;
                case ValidateStatus.MarkNotVerified:
                    return OnlineCodeCheckStatusEnum.CodeIsNotVerified;
                case ValidateStatus.MarkNotRealizable:
                    return OnlineCodeCheckStatusEnum.CodeIsNotRealizable;
                case ValidateStatus.MarkNotUtilised:
                    return OnlineCodeCheckStatusEnum.CodeIsNotUtilised;
                case ValidateStatus.MarkBlocked:
                    return OnlineCodeCheckStatusEnum.CodeIsBlocked;
                case ValidateStatus.MarkSold:
                    return OnlineCodeCheckStatusEnum.IsSold;
                case ValidateStatus.OfflineMarkOk:
                    return OnlineCodeCheckStatusEnum.IsAllowed;
                case ValidateStatus.OfflineMarkBlocked:
                    return OnlineCodeCheckStatusEnum.CodeIsBlocked;
                case ValidateStatus.ExpirationDateInvalid:
                    return OnlineCodeCheckStatusEnum.IsExpired;
                default:
                    return OnlineCodeCheckStatusEnum.CodeIsBlocked;
            }
        }

        /// <summary>
        /// Only the first stamp is tested, and the key of the first matching entry in enumeration
        /// is returned. Expiry here uses a strict comparison, unlike the CRPT route's &lt;=, so a
        /// stamp expiring exactly now is not IsExpired here.
        /// </summary>
        public static OnlineCodeCheckStatusEnum GetCheckStatus(VerifiedMark mark)
        {
            var conditions = new Dictionary<OnlineCodeCheckStatusEnum, Func<StampInfo, bool>>
            {
                { OnlineCodeCheckStatusEnum.CodeIsNotVerified, info => !info.IsValid || !info.IsVerified },
                { OnlineCodeCheckStatusEnum.CodeIsNotUtilised, info => !info.IsUtilised },
                { OnlineCodeCheckStatusEnum.IsSold, info => info.IsSold },
                { OnlineCodeCheckStatusEnum.CodeIsBlocked, info => info.IsBlocked },
                { OnlineCodeCheckStatusEnum.CodeIsNotRealizable, info => !info.IsRealizable },
                { OnlineCodeCheckStatusEnum.IsExpired, info => info.ExpireDate < DateTime.Now }
            };

            foreach (var condition in conditions)
            {
                if (condition.Value(mark.StampsInfo.FirstOrDefault()))
                {
                    return condition.Key;
                }
            }

            return OnlineCodeCheckStatusEnum.IsAllowed;
        }
    }

    public class MarkingProductConverter : Newtonsoft.Json.JsonConverter<LanroVelApiClient.DTOs.MarkingProduct>
    {
        private readonly Guid _apiKey;

        public MarkingProductConverter(string apiKey)
        {
            // Guid.Parse throws FormatException when the key is not a Guid, so a bad key fails at
            // construction rather than during reading.
            _apiKey = Guid.Parse(apiKey);
        }

        public override LanroVelApiClient.DTOs.MarkingProduct ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, LanroVelApiClient.DTOs.MarkingProduct existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            // Loads the whole JSON token and deserializes its text with JsonConvert instead of the
            // serializer passed in.
            var markingProduct = Newtonsoft.Json.JsonConvert.DeserializeObject<LanroVelApiClient.DTOs.MarkingProduct>(Newtonsoft.Json.Linq.JToken.Load(reader).ToString());

            if (markingProduct != null)
            {
                // Every non-null product gets the constructor's key, overwriting any Token value
                // read from the JSON.
                markingProduct.Token = _apiKey;
            }

            return markingProduct;
        }

        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, LanroVelApiClient.DTOs.MarkingProduct value, Newtonsoft.Json.JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
