using Contracts;

namespace Server.Security
{
    /// <summary>
    /// Привилегии МУО под их прежними именами; значения - те же, что в Contracts.Privilege.
    /// </summary>
    public enum Privileges
    {
        MuoEdit = Privilege.MuoEdit,
        MuoPassport = Privilege.MuoPassport,
        MuoFilialEdit = Privilege.MuoFilialEdit,
    }
}
