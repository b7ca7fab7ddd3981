// Stand-in for Photon PUN's PhotonView: sends RPCs through the relay. On the receiving side the [RPC] method is
// invoked by name on a component of the view's GameObject or, where the view is a placeholder child of the object
// that holds it, of its parents; a PhotonMessageInfo is appended where the method declares one.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class PhotonView : MonoBehaviour
{
	internal static readonly List<PhotonView> live = new List<PhotonView>();

	public PhotonView() { live.Add(this); }

	void Awake()
	{
		if (!live.Contains(this)) live.Add(this);
	}

	void OnDestroy()
	{
		live.Remove(this);
	}

	public void RPC(string methodName, PhotonTargets target, params object[] parameters)
	{
		if (!PhotonNetwork.inRoom)
		{
			Debug.LogWarning("RPC " + methodName + " not sent: not in a room");
			return;
		}
		PhotonClient.Send("rpc", "method", methodName, "view", Path, "buffered", target == PhotonTargets.OthersBuffered,
			"args", PhotonClient.Enc(parameters ?? new object[0]));
	}

	internal string Path
	{
		get
		{
			var sb = new StringBuilder(gameObject.name);
			for (Transform t = transform.parent; t != null; t = t.parent) sb.Insert(0, t.gameObject.name + "/");
			return sb.ToString();
		}
	}
}
