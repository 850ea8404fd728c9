using System.Collections.Generic;

namespace LORRIRIA.MukellefKontrol.Core.DTOs
{
    /// <summary>
    /// Result of checking if a VKN/TCKN exists in GIB's dual lists.
    /// </summary>
    public class GibUserCheckResultDto
    {
        /// <summary>VKN or TCKN that was checked.</summary>
        public string Identifier { get; set; }

        /// <summary>True if the identifier was found in any list.</summary>
        public bool IsRegistered { get; set; }

        /// <summary>GB label entries.</summary>
        public List<string> GbLabels { get; set; } = new List<string>();

        /// <summary>PK label entries.</summary>
        public List<string> PkLabels { get; set; } = new List<string>();
    }
}
