/// <summary>
/// What the login dialog returns: the chosen mode and, for a credential login, the typed member id
/// and transfer code.
/// </summary>
public sealed class LoginRequestResult
{
    public LoginRequestMode Mode { get; }
    public string MemberId { get; }
    public string TransferCode { get; }

    public LoginRequestResult(LoginRequestMode mode, string memberId, string transferCode)
    {
        Mode = mode;
        MemberId = memberId;
        TransferCode = transferCode;
    }
}
