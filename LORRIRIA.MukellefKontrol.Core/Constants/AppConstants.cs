/*
 * Holds the product display name, service name and publisher name as compile-time string
 * constants.
 */
namespace LORRIRIA.MukellefKontrol.Core.Constants
{
    /// <summary>
    /// Product identity constants.
    /// </summary>
    public static class AppConstants
    {
        public const string AppDisplayName = "E-Devlet Kontrol";
        public const string ServiceName = "EDevletKontrol";
        public const string AppPublisher = "LORRIRIA";
    }
}
