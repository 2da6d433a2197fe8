namespace SyrveSevenRooms.Data
{
    /// <summary>
    /// One audit record as callers describe it; the repository stamps the time when it is stored.
    /// </summary>
    public sealed class AuditEntry
    {
        public string Action { get; set; }
        public string ReservationId { get; set; }
        public string ReferenceCode { get; set; }
        public string OrderNumber { get; set; }
        public string CheckNumber { get; set; }
        public string EmployeeName { get; set; }
        public string EmployeeId { get; set; }
        public string Details { get; set; }
    }
}
