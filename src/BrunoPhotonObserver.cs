/*
 * Makes the Photon observer create BrunoPhotonUser entities for players; both constructors only
 * forward to the base.
 */
using PRIROVEX.Collaboration;

public class BrunoPhotonObserver : PhotonObserver
{
	public BrunoPhotonObserver()
	{
	}

	public BrunoPhotonObserver(SessionManager manager, ICollaborationNotifier notifier) : base(manager, notifier)
	{
	}

	public override PRIROVEX.Collaboration.UserEntity CreateUser(PhotonPlayer player)
	{
		return new BrunoPhotonUser(player);
	}
}
