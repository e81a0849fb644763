/*
 * Carries a validation outcome with an untyped Response payload, which the generic accessors cast
 * with as: GetResponse yields null and TryGetResponse false when the payload is null or not a T.
 */
using Get.Front.SoldaFen.ApiClients.Helpers.Enums;
using Get.Front.SoldaFen.Services.IikoServices.Enums;

namespace Get.Front.SoldaFen.ApiClients.Helpers;

public class ValidateResponse
{
    public string ReqId { get; set; }
    public bool IsValid { get; set; }
    public MarkStatus MarkStatus { get; set; }
    public object Response { get; set; }
    public PermissiveModeType ResponseType { get; set; }
    public string Message { get; set; }

    public T GetResponse<T>() where T : class
    {
        return Response as T;
    }

    public bool TryGetResponse<T>(out T response) where T : class
    {
        response = Response as T;
        return response != null;
    }
}
