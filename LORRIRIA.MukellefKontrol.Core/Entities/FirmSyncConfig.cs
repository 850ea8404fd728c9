namespace LORRIRIA.MukellefKontrol.Core.Entities
{
    /// <summary>
    /// Firma bazli e-Fatura/e-Arsiv/e-Irsaliye senkronizasyon konfigurasyonu.
    /// Bir firmanin hangi e-belge turlerinin
    /// senkronize edilecegini belirler.
    /// </summary>
    public class FirmSyncConfig
    {
        /// <summary>LOGO firma numarasi (3 hane, ornegin "001").</summary>
        public string FirmaNo { get; set; }

        /// <summary>Firma adi (gorseller icin).</summary>
        public string FirmaAdi { get; set; }

        /// <summary>Bu firma senkronizasyonda secili mi?</summary>
        public bool IsSelected { get; set; }

        /// <summary>e-Fatura senkronize edilsin mi?</summary>
        public bool SyncEInvoice { get; set; }

        /// <summary>e-Arsiv senkronize edilsin mi?</summary>
        public bool SyncEArchive { get; set; }

        /// <summary>e-Irsaliye senkronize edilsin mi?</summary>
        public bool SyncEDespatch { get; set; }
    }
}
