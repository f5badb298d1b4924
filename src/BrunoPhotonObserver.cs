using PRIROVEX.Collaboration;

/// <summary>
/// Makes the session create BrunoPhotonUser entities for players.
/// </summary>
public class BrunoPhotonObserver : PhotonObserver
{
	public BrunoPhotonObserver(SessionManager manager, ICollaborationNotifier notifier) : base(manager, notifier)
	{
	}

	public override UserEntity CreateUser(PhotonPlayer player)
	{
		return new BrunoPhotonUser(player);
	}
}
