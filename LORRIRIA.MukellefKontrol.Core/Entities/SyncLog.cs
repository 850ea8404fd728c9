/*
 * Stores one log entry: operation type and status from the shared enums, start time, a completion
 * time that stays null until set, affected row count, error text and details.
 */
using System;
using LORRIRIA.MukellefKontrol.Core.Enums;

namespace LORRIRIA.MukellefKontrol.Core.Entities
{
    /// <summary>
    /// Senkronizasyon islemi log kaydi.
    /// </summary>
    public class SyncLog
    {
        public long Id { get; set; }
        public SyncOperationType OperationType { get; set; }
        public SyncStatus Status { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public int AffectedRowCount { get; set; }
        public string ErrorMessage { get; set; }
        public string Details { get; set; }
    }
}
