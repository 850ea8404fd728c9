namespace LORRIRIA.MukellefKontrol.Core.DTOs
{
    /// <summary>
    /// Data transfer object representing a matched customer across sources.
    /// Contains current values from CLCARD
    /// vs new values from GIB tables.
    /// </summary>
    public class CustomerMatchDto
    {
        // LOGO cari kart referans no
        public int ClCardRef { get; set; }

        // Cari kodu
        public string Code { get; set; }

        // Vergi/TC Kimlik numarasi
        public string TaxNumber { get; set; }

        // Mevcut e-Fatura verileri (CLCARD'tan)
        public string CurrentTitle { get; set; }
        /// <summary>
        /// Each Current value is compared with the matching New value to decide whether the card
        /// needs updating.
        /// </summary>
        public short CurrentAcceptEInv { get; set; }
        public string CurrentSenderLabel { get; set; } // e-Fatura Gonderici Etiketi (alias)
        public string CurrentPostLabel { get; set; } // e-Fatura Posta Kutusu Etiketi


        // Yeni degerler (GIB'dan)
        public short NewAcceptEInv { get; set; }
        /// <summary>
        /// Empty when the registry has no alias for this tax number.
        /// </summary>
        public string NewSenderLabel { get; set; }
        public string NewPostLabel { get; set; }

        // e-Irsaliye alanlari (CLCARD'tan current deger, GIB'dan new)
        public short CurrentAcceptEDesp { get; set; }
        public string CurrentSenderLabelDesp { get; set; }
        public string CurrentPostLabelDesp { get; set; }
        public short NewAcceptEDesp { get; set; }
        public string NewSenderLabelDesp { get; set; }
        public string NewPostLabelDesp { get; set; }

        /// <summary>Firma bazli e-Fatura senkronizasyonu yapilacak mi?</summary>
        public bool FirmSyncEInvoice { get; set; } = true;

        /// <summary>Firma bazli e-Irsaliye senkronizasyonu yapilacak mi?</summary>
        public bool FirmSyncEDespatch { get; set; } = true;

        // GIB unvan
        public string GibTitle { get; set; }

        // Unvan guncellenmeli mi?
        public bool TitleNeedsUpdate { get; set; }

        // Guncelleme gerekli mi?
        public bool NeedsUpdate { get; set; }
    }
}
