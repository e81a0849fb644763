/*
 * PostSharp interceptor for writes that checks a keg's marking code before the new value is
 * stored. It compares the keg codes of the current and the new Taps values. When they differ and
 * the owner is a KegExternalDataObject, it validates the new code through CrptHelper for the legal
 * person tied to the first LanroVel marking token. It then writes the outcome onto the keg: a
 * not-available status on failure, or on success the request id and timestamp, plus instance,
 * version and offline flag for TsPiot replies. In that branch the value is stored whether or not
 * validation passed.
 */
using Get.Front.SoldaFen.Services.IikoServices.Models;
using PostSharp.Aspects;
using PostSharp.Serialization;
using System.Linq;
using Get.Front.SoldaFen.Services.IikoServices.Enums;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.Helpers.Enums;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models.Enums;
using JetBrains.Annotations;

namespace Get.Front.SoldaFen.ApiClients.Helpers
{
    [PublicAPI]
    [PSerializable]
    public class NotifyPropertyChangedAspect: LocationInterceptionAspect
    {
        public override void OnSetValue(LocationInterceptionArgs args)
        {
            // The switch is static, so it bypasses validation for every write this aspect
            // intercepts.
            if (AspectControl.DisableNotifyPropertyChangedAspect)
            {
                args.ProceedSetValue();
                return;
            }

            // A value that is not a Taps counts as an empty code. Example: replacing a Taps whose
            // keg code is A with one whose code is B validates B.
            var oldCis = args.GetCurrentValue() is Taps currentTaps ? currentTaps.Keg.Cis : string.Empty;
            var newCis = args.Value is Taps newTaps ? newTaps.Keg.Cis : string.Empty;
            if (!Equals(oldCis, newCis))
            {
                // Uses the legal person whose LanroVel token equals the first marking token. If
                // there is none, the new value is stored without any validation.
                var legalPerson = LanroVelHandler.LegalPersonsList.FirstOrDefault(x => x.LanroVelToken == SoldaFenPlugin.LanroVelMarkingToken.FirstOrDefault());
                if (legalPerson != null)
                {
                    if (args.Instance is KegExternalDataObject keg)
                    {
                        // Uses the matched legal person's keg permissive flag and the keg's order
                        // item id for the check.
                        var (isValid, validateResponse) = CrptHelper.ValidateCis(legalPerson, newCis, legalPerson.IsPermissiveModeForKegActive, null, keg.OrderItemId);

                        if (!isValid)
                        {
                            // A failed validation leaves the request ids unchanged and marks
                            // the code as not available.
                            keg.MarkStatus = MarkStatus.NotAvailable;
                        }
                        else
                        {
                            // A TOKEN response carries a VerifiedMark from the code check; any
                            // other type is read as a TsPiot reply, which also supplies Inst and
                            // Version.
                            if (validateResponse.ResponseType == PermissiveModeType.TOKEN)
                            {
                                var verifiedMark = validateResponse.GetResponse<VerifiedMark>();
                                keg.ReqId = verifiedMark.ReqId;
                                keg.ReqTimeStamp = verifiedMark.ReqTimestamp;
                            }
                            else
                            {
                                var tsPiotValidateResponse = validateResponse.GetResponse<TsPiotValidateResponse>();
                                keg.ReqId = tsPiotValidateResponse.ReqId;
                                keg.ReqTimeStamp = tsPiotValidateResponse.ReqTimestamp;
                                keg.Inst = tsPiotValidateResponse.Inst;
                                keg.Version = tsPiotValidateResponse.Version;
                                // Only an offline approval sets this flag.
                                keg.IsCheckedOffline = tsPiotValidateResponse.Status == ValidateStatus.OfflineMarkOk;
                            }
                        }
                    }
                }
                args.ProceedSetValue();
            }
        }
    }
}
