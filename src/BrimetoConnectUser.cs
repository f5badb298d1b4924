/// <summary>
/// The user signed in to Connect: the id from the token's userId claim, the token sent with every
/// call, and the e-mail address the user signed in with.
/// </summary>
public class BrimetoConnectUser
{
    public BrimetoConnectUser(string sUserId)
    {
        UserId = sUserId;
    }

    public string UserId { get; private set; }
    public string AuthenticationToken { get; set; }
    public string Email { get; set; }
}
