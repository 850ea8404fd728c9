/*
 * Holds one exclusion entry: a tax number with its title, a numeric Id and the time it was
 * created.
 */
using System;

namespace LORRIRIA.MukellefKontrol.Core.Entities
{
    /// <summary>
    /// Taxpayer excluded from sync.
    /// </summary>
    public class ExcludedTaxpayer
    {
        public int Id { get; set; }
        public string TaxNumber { get; set; }
        public string Title { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
