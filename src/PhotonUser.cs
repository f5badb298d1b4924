/*
 * Wraps one PhotonPlayer as a collaboration user, copying its name and ID and taking host status
 * from its master-client flag. It also spawns the local user's networked avatar.
 */
using Photon;
using Brimeto.Core;
using UnityEngine;

public class PhotonUser : PRIROVEX.Collaboration.UserEntity
{
    #region MEMBERVARIABLES
    //current player
    protected PhotonPlayer _player;
    #endregion

    /// <summary>
    /// The player must not be null, since its name and ID are read at once.
    /// </summary>
    public PhotonUser(PhotonPlayer player)
    {
        Name = player.name;
        UID = player.ID;
        _player = player;
    }

    public PhotonPlayer Player
    {
        get { return _player; }
    }

    public override void SetUserStatus(PRIROVEX.Collaboration.UserStatus value)
    {
        base.SetUserStatus(value);
    }

    public override void SetVoiceRelay(bool voiceRelay)
    {
        base.SetVoiceRelay(voiceRelay);
    }

    public override void SetVideoRelay(bool videoRelay)
    {
        base.SetVideoRelay(videoRelay);
    }

    public override void SetSessionQuality(PRIROVEX.Collaboration.QualitySettings quality)
    {
        base.SetSessionQuality(quality);
    }

    //create avatar
    public override void CreateAvatar()
    {
        // The avatar spawns at x and z of 0, at the main camera's height.
        Vector3 desititution = Vector3.zero;
        Vector3 insideRand = Random.insideUnitSphere;
        desititution.y = Camera.main.transform.position.y;

        roboHeadAvatar = PhotonNetwork.Instantiate(Constants.Collaboration.ROBO_HEAD_NETWORK, desititution, Quaternion.identity, 0);
        PhotonVoiceRecorder voice = roboHeadAvatar.GetComponent<PhotonVoiceRecorder>();
        // The avatar's AudioSource is disabled, and its voice recorder is enabled when one is
        // present.
        roboHeadAvatar.GetComponent<AudioSource>().enabled = false;
        if (voice != null)
        {
            voice.enabled = true;
        }

    }

    public override bool IsHost()
    {
        return _player != null ? _player.isMasterClient : false;
    }
}//~class
