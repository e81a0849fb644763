/*
 * Holds a request id and an optional check status that stays null when unset.
 */
namespace Get.Front.SoldaFen.Models.DTOs
{
    public class MarkCheckResponse
    {
        public string ReqId { get; set; }

        public OnlineCodeCheckStatusEnum? CodeCheckStatus { get; set; }
    }
}
