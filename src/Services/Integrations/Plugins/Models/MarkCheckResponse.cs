/*
 * Holds a request id and an online code check status, which may be null.
 */
using Get.Front.SoldaFen.ApiClients.Helpers.Enums;

namespace Get.Front.SoldaFen.Services.Integrations.Plugins.Models
{
    public class MarkCheckResponse
    {
        public string ReqId { get; set; }
        public OnlineCodeCheckStatusEnum? CodeCheckStatus { get; set; }
    }
}
