/*
 * Loads avatar prefabs and their thumbnail bytes from Resources by name, restricted to a fixed
 * list of thirteen names. Any name not in the list falls back to the first entry, so the load
 * methods still find an asset for an unknown name. Loading instantiates the prefab, reorients its
 * first child and applies opacity. PositionAvatar then places, turns and scales the instance from
 * a ray.
 */
using UnityEngine;
using System.Linq;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Brimeto;
using Brimeto.Core;

public class BrunoAvatarManager : Singleton<BrunoAvatarManager> {
	private string[] _avatarList = new string[]{"Avatar01", "Avatar02", "Avatar03", "Avatar04", "Avatar05", "Avatar06", "Avatar07", "Avatar08", "Avatar09", "Avatar10", "Avatar11", "Avatar12", "Avatar13"};

	public string[] Avatars{get{return _avatarList;}}

	/// Loads a character with the specified name and opacity into the scene and returns the resulting GameObject
	public GameObject LoadAvatar(string name, float opacity = 1f){
		string avatarName = _GetAvatarName(name);

		GameObject av = Object.Instantiate(Resources.Load<GameObject>("Avatars/"+avatarName));
		// The prefab must have at least one child; the child is turned and mirrored on X through
		// the negative scale.
		Transform scene = av.transform.GetChild(0);
		scene.transform.localRotation = Quaternion.Euler(-90f, 180f, 0f);
		scene.transform.localScale = new Vector3(-1f, 1f, 1f);

		SetAvatarOpacity(av, opacity);

		return av;
	}

	public void SetAvatarOpacity( GameObject avatar, float opacity ) {
		MeshRenderer[] mrs = avatar.GetComponentsInChildren<MeshRenderer>();
		foreach ( var mr in mrs) {
			// sharedMaterials are the material assets themselves, so the new alpha also shows on
			// every other renderer that uses the same materials.
			Material[] mats = mr.sharedMaterials;
			foreach (var m in mats) {
				var c = m.color;
				m.color = new Color(c.r,c.g,c.b,opacity);
			}
		}
	}

	/// Loads the preview icon data associated with the specified character name
	public byte[] LoadAvatarPreview(string name){
		string avatarName = _GetAvatarName(name);
		return Resources.Load<TextAsset>("Avatars/Thumbnails/"+avatarName).bytes;
	}

    public System.IO.Stream LoadAvatarPreviewStream(string name) {
        return new MemoryStream( LoadAvatarPreview(name) );
    }

	private string _GetAvatarName(string name){
		// Matching is exact and case-sensitive, e.g. "avatar02" is not found and resolves to
		// "Avatar01".
		string ret = _avatarList.Where(x=>x == name).FirstOrDefault();
		if ( ret == null ) {
			ret = _avatarList[ 0 ];
		}
		return ret;
	}

	/// Determines where to place the avatar in the scene and sets its rotation appropriately
	public void PositionAvatar(GameObject av, Ray r, float scale){
		av.transform.position = r.origin;

		// The ray direction is flattened onto the horizontal plane, e.g. (1,-1,0) becomes (1,0,0),
		// which gives a yaw of 90 and a rotation of Euler(270,90,0); a nearly vertical ray leaves
		// the current rotation untouched.
		Vector3 f = new Vector3(r.direction.x, 0, r.direction.z);
		if(f.magnitude > 0.0001f){
			f.Normalize();
			Vector3 euler = Quaternion.FromToRotation(Vector3.forward, f).eulerAngles;
			av.transform.rotation = Quaternion.Euler(270f, euler.y, 0f);
		}

		av.transform.localScale = Vector3.one*scale;
	}
}
