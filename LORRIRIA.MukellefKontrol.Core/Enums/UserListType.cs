namespace LORRIRIA.MukellefKontrol.Core.Enums
{
    /// <summary>
    /// GIB user list type discriminator.
    /// GB = Gonderici Birimi.
    /// PK = Posta Kutusu.
    /// </summary>
    public enum UserListType
    {
        /// <summary>
        /// The explicit values are fixed because they are passed on to the service as the list
        /// type.
        /// </summary>
        GbList = 0,
        PkList = 1
    }
}
