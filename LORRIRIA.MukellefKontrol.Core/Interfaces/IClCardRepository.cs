using System.Collections.Generic;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Entities;

namespace LORRIRIA.MukellefKontrol.Core.Interfaces
{
    /// <summary>
    /// LOGO cari kart okuma ve güncelleme işlemleri (çoklu firma).
    /// </summary>
    public interface IClCardRepository
    {
        /// <summary>
        /// Sistemde kayıtlı firmaları getirir.
        /// </summary>
        Task<List<FirmSyncConfig>> GetAvailableFirmsAsync();

        /// <summary>
        /// Verilen LOGO firma numarasına ait müşterileri VKN/TCKN bilgisi ile birlikte listeler.
        /// </summary>
        /// <param name="firmaNo">3 haneli firma numarası (örn: "001").</param>
        /// <returns>Karşılaştırma için müşteri bilgileri.</returns>
        Task<IEnumerable<CustomerMatchDto>> GetCustomersWithTaxInfoAsync(string firmaNo);

        /// <summary>
        /// Seçilen firmanın müşterilerini GIB verileriyle eşleştirir.
        /// aliasOrder: "DESC" = en yeni, "ASC" = en eski
        /// </summary>
        Task<IEnumerable<CustomerMatchDto>> GetComparisonResultsAsync(string firmaNo, string aliasOrder = "DESC");

        /// <summary>
        /// Belirli bir LOGO firmasındaki cari kart kaydını günceller.
        /// </summary>
        Task<int> UpdateEInvoiceFieldsAsync(string firmaNo, int logicalRef, short acceptEInv, string senderLabel, string postLabel, string eInvoiceId);

        /// <summary>
        /// Birden fazla müşteri kaydını toplu olarak günceller.
        /// </summary>
        Task<int> BatchUpdateEInvoiceFieldsAsync(string firmaNo, IEnumerable<CustomerMatchDto> updates, bool updateTitle = false, string titleField = "DEFINITION_");

        /// <summary>
        /// Belirtilen tarihten sonraki yeni cariler.
        /// </summary>
        Task<IEnumerable<CustomerMatchDto>> GetNewCustomersSinceAsync(string firmaNo, System.DateTime since, string aliasOrder = "DESC");
    }
}
