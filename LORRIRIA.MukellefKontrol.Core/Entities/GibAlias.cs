/*
 * Holds one downloaded alias row for a VKN/TCKN: alias name and type, creation time, a nullable
 * deletion time and the download time.
 */
using System;

namespace LORRIRIA.MukellefKontrol.Core.Entities
{
    /// <summary>
    /// GIB alias record.
    /// </summary>
    public class GibAlias
    {
        public long Id { get; set; }
        public string Identifier { get; set; } // VKN/TCKN
        public string AliasName { get; set; }
        public string AliasType { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime? DeletionTime { get; set; }
        public DateTime DownloadedAt { get; set; }
    }
}
