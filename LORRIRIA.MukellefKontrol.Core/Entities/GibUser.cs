/*
 * Holds one downloaded user row keyed by a VKN/TCKN identifier, with its title, type, account
 * type, first creation time and download time.
 */
using System;

namespace LORRIRIA.MukellefKontrol.Core.Entities
{
    /// <summary>
    /// GIB user record.
    /// </summary>
    public class GibUser
    {
        public long Id { get; set; }
        public string Identifier { get; set; } // VKN/TCKN
        public string Title { get; set; }
        public string Type { get; set; }
        public DateTime FirstCreationTime { get; set; }
        public string AccountType { get; set; }
        public DateTime DownloadedAt { get; set; }
    }
}
