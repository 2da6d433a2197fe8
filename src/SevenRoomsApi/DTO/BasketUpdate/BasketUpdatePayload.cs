/*
 * Request body for the basket update webhook, turned into JSON by SevenRoomsClient.UpdateBasket
 * using the snake_case keys declared here. Money fields are decimals, while check number,
 * employee, table and both times are plain strings, so their format is whatever the caller puts
 * in.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SyrveSevenRooms.SevenRoomsApi.DTO.BasketUpdate
{
    public sealed class BasketUpdatePayload
    {
        /// <summary>
        /// Decimal fields default to 0, so any amount the caller leaves unset is still sent as 0
        /// rather than omitted.
        /// </summary>
        [JsonProperty("tax")]
        public decimal Tax { get; set; }

        [JsonProperty("subtotal")]
        public decimal Subtotal { get; set; }

        [JsonProperty("tips")]
        public decimal Tips { get; set; }

        [JsonProperty("check_number")]
        public string CheckNumber { get; set; }

        [JsonProperty("employee_name")]
        public string EmployeeName { get; set; }

        [JsonProperty("employee_id")]
        public string EmployeeId { get; set; }

        [JsonProperty("total")]
        public decimal Total { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("table_no")]
        public string TableNo { get; set; }

        [JsonProperty("start_time")]
        public string StartTime { get; set; }

        [JsonProperty("end_time")]
        public string EndTime { get; set; }

        [JsonProperty("admin_fee")]
        public decimal AdminFee { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers can Add lines without a null check and an untouched
        /// payload sends items as [] rather than null.
        /// </summary>
        [JsonProperty("items")]
        public List<BasketItem> Items { get; set; } = new List<BasketItem>();
    }
}
