/*
 * Wraps a Photon room and caches its custom properties under short keys: name, pin, security level
 * and the desktop-join flag. The constructor reads them once from RoomInfo; the setters change
 * only the cached fields, and Save pushes them back to the live room when this client is host. The
 * last tabletop pose is written to and read from the live room's properties directly, with no
 * caching.
 */
using Brimeto.Core;
using UnityEngine;

using PRIROVEX.Collaboration;

using ExitGames.Client.Photon;

public class BrunoPhotonRoom : PhotonRoom
{
	public const string RoomNameKey = "RN";
	public const string RoomPinKey = "RP";
	public const string RoomSecurityKey = "RS";
	public const string RoomLastTabletopPosition = "TP";
	public const string RoomLastTabletopRotation = "TR";
	public const string RoomLastTabletopScale = "TS";
	public const string AllowValnoTecDesktopJoin = "SJ";

	/// <summary>
	/// Stored in room properties as its int value.
	/// </summary>
	public enum RoomSecurityType { Public = 0, Restricted = 1, Private = 2 };
	private RoomSecurityType _roomSecurity;
	private string _roomPin;
	private bool _allowValnoTecJoin;

	public BrunoPhotonRoom(RoomInfo room) : base(room)
	{
		//Copy & cache the custom props we care about here:
		if (room != null)
		{
			var props = room.customProperties;

			if (props != null)
			{
				if (props.ContainsKey(RoomNameKey))
					m_RoomName = props[RoomNameKey] as string;

				if (props.ContainsKey(RoomPinKey))
				{
					var pin = props[RoomPinKey] as string;
					if (pin != null)
						_roomPin = pin;
				}

				if (props.ContainsKey(RoomSecurityKey))
				{
					// The value must be a boxed int, so 2 becomes Private; any other type leaves
					// the default, Public.
					var roomSecurity = props[RoomSecurityKey] as int?;
					if (roomSecurity != null && roomSecurity.HasValue)
						_roomSecurity = (RoomSecurityType)roomSecurity.Value;
				}

				if (props.ContainsKey(AllowValnoTecDesktopJoin))
				{
					var allowValnoTecJoin = props[AllowValnoTecDesktopJoin] as bool?;
					if (allowValnoTecJoin != null && allowValnoTecJoin.HasValue)
						_allowValnoTecJoin = allowValnoTecJoin.Value;
				}
			}
		}
	}

	public RoomSecurityType RoomSecurity { get { return _roomSecurity; } set { _roomSecurity = value; } }
	public string RoomPin { get { return _roomPin; } set { _roomPin = value; } }
	public bool AllowValnoTecJoin { get { return _allowValnoTecJoin; } set { _allowValnoTecJoin = value; } }
	public RoomInfo PhotonRoomInfo { get { return PhotonMetaData as RoomInfo; } set { PhotonMetaData = value; } }

	public void Save()
	{
		_UpdateRoomProps();
	}

	/// <summary>
	/// Does nothing unless room info is set, this client is host and a room is joined. It writes
	/// into the existing property table, so other keys such as the tabletop pose are kept.
	/// </summary>
	void _UpdateRoomProps()
	{
		//If our room is ready and i'm the host
		if (this.PhotonRoomInfo != null
			&& UnitySingleton<BrunoCollaborationManager>.Instance().isHost()
			&& PhotonNetwork.room != null)
		{
			var roomProps = PhotonNetwork.room.customProperties;
			roomProps[RoomNameKey] = RoomName;
			roomProps[RoomPinKey] = _roomPin;
			roomProps[RoomSecurityKey] = (int)_roomSecurity;
			roomProps[AllowValnoTecDesktopJoin] = _allowValnoTecJoin;
			PhotonNetwork.room.SetCustomProperties(roomProps);
		}
	}

	/// <summary>
	/// Only the host writes; null arguments are stored as null.
	/// </summary>
	public void SaveLastTabletop(Vector3? position, Quaternion? rotation, string scale)
	{
		if (UnitySingleton<BrunoCollaborationManager>.Instance().isHost() && PhotonNetwork.room != null)
		{
			var roomProps = PhotonNetwork.room.customProperties;
			roomProps[RoomLastTabletopPosition] = position;
			roomProps[RoomLastTabletopRotation] = rotation;
			roomProps[RoomLastTabletopScale] = scale;
			PhotonNetwork.room.SetCustomProperties(roomProps);
		}
	}

	/// <summary>
	/// Returns true whenever a room is joined, even if a value is null or has a different stored
	/// type.
	/// </summary>
	public bool GetLastTabletop(out Vector3? position, out Quaternion? rotation, out string scale)
	{
		if (PhotonNetwork.room != null)
		{
			var roomProps = PhotonNetwork.room.customProperties;
			position = roomProps[RoomLastTabletopPosition] as Vector3?;
			rotation = roomProps[RoomLastTabletopRotation] as Quaternion?;
			scale = roomProps[RoomLastTabletopScale] as string;
			return true;
		}

		position = null;
		rotation = null;
		scale = null;
		return false;
	}

	public override PRIROVEX.Collaboration.UserEntity CreateUser(PhotonPlayer player)
	{
		return new BrunoPhotonUser(player);
	}
}
