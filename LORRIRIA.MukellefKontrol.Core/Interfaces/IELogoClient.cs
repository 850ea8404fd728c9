using System.Collections.Generic;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Enums;

namespace LORRIRIA.MukellefKontrol.Core.Interfaces
{
    /// <summary>
    /// LOGO ELogo PostboxService SOAP client abstraction.
    /// </summary>
    public interface IELogoClient
    {
        /// <summary>
        /// The returned session id is used by CheckGibUserAsync and must be released with
        /// LogoutAsync.
        /// </summary>
        Task<string> LoginAsync(string username, string password);
        Task LogoutAsync(string sessionId);

        /// <summary>
        /// Downloads the GIB user list of the given type as raw bytes.
        /// </summary>
        Task<byte[]> GetUserListNewAsync(
            string username,
            string password,
            UserListType listType);

        /// <summary>
        /// Downloads the GIB user list of the given type to a file.
        /// </summary>
        Task<string> GetUserListNewToFileAsync(
            string username,
            string password,
            UserListType listType);

        /// <summary>
        /// Verilen VKN/TCKN listesini GB ve PK listelerinde kontrol eder.
        /// </summary>
        Task<IEnumerable<GibUserCheckResultDto>> CheckGibUserAsync(
            string sessionId, string[] vknTcknList);
    }
}
