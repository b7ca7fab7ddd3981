using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The player's mailbox (User.Mail): pulled again on request, and accepting mail books its rewards.
/// </summary>
public class MailService : SolvaraMonoSingleton<MailService>
{
	class MailReturnData : ServerCall.Reply
	{
		public List<MailData> Mail;
		public List<RewardData> Rewards;
	}

	public event Action<bool, List<RewardData>> OnMailboxChangeComplete;
	public event Action<bool, List<RewardData>> OnMailAcceptComplete;

	/// <summary>
	/// Real time of the last pull of the mailbox.
	/// </summary>
	public float PullTimeSinceStartup { get; private set; }

	public List<MailData> MailList
	{
		get { return SolvaraMonoSingleton<PersistentDataController>.Instance.User.Mail; }
	}

	protected override void Awake()
	{
		base.Awake();
		DontDestroyOnLoad(this);
	}

	public void RequestMailData()
	{
		PullTimeSinceStartup = Time.realtimeSinceStartup;
		ServerCall.Send<MailReturnData>("/mailGet.php", null, (reply, error) =>
		{
			if (reply != null)
			{
				SetMail(reply.Mail);
			}
			if (OnMailboxChangeComplete != null) { OnMailboxChangeComplete(reply != null, null); }
		});
	}

	/// <summary>
	/// Accepts the mail; the rewards come back with any summoned unit in their Params.
	/// </summary>
	public void AcceptMail(MailData[] mail)
	{
		string[] ids = new string[mail.Length];
		for (int i = 0; i < mail.Length; i++)
		{
			ids[i] = mail[i].MongoId;
		}

		Hashtable data = new Hashtable();
		data["mailIds"] = ids;
		ServerCall.Send<MailReturnData>("/mailAccept.php", data, (reply, error) =>
		{
			if (reply != null)
			{
				SetMail(reply.Mail);
				// The mailbox changed: the lists and counters that show it redraw.
				if (OnMailboxChangeComplete != null) { OnMailboxChangeComplete(true, null); }
			}
			if (OnMailAcceptComplete != null) { OnMailAcceptComplete(reply != null, reply == null ? null : reply.Rewards); }
		}, true);
	}

	void SetMail(List<MailData> mail)
	{
		SolvaraMonoSingleton<PersistentDataController>.Instance.User.Mail = mail;
		SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
	}
}
