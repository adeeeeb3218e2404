namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>Result of a licence or sign-in check; Unknown until a check has answered.</summary>
    public enum AuthenticationStatus
    {
        Unknown = 0,
        NotAuthenticated,
        Authenticated
    }
}
