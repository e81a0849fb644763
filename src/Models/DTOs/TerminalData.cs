/*
 * Terminal settings: the terminal id, the beer category ids, and the current shift number and open
 * date. Shift values are not stored. They are read from SoldaFenPlugin's static state each time
 * they are accessed.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class TerminalData
    {
        #region Properties
        [JsonProperty("terminal")]
        public Guid TerminalId { get; set; }
        [JsonProperty("beerCategory")]
        public List<Guid> BeerCategory { get; set; } = new List<Guid>();
        [JsonProperty("shiftNumber")]
        public string ShiftNumber
        {
            get {
                if (SoldaFenPlugin.IsMainCashDesk)
                    return SoldaFenPlugin.CurrentCafeSessionMainDeskNumber;
                else
                    return SoldaFenPlugin.CurrentCafeSessionNumber;
            }
            set { }
        } 
        [JsonProperty("shiftOpenDate")]
        public string ShiftOpenDate
        {
            get
            {
                if (SoldaFenPlugin.IsMainCashDesk)
                    return SoldaFenPlugin.CurrentCafeSessionMainDeskOpenDate;
                else
                    return SoldaFenPlugin.CurrentCafeSessionOpenDate;
            }
            set { }
        }
        #endregion

        public TerminalData() { }
    }
}
