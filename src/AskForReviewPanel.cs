/*
 * Shows a review prompt with three buttons. Each button writes into the persisted user preferences
 * when the prompt may appear next, then saves them. It sends a Review analytics event tagged with
 * the choice when analytics are on, and closes the panel with AnimateOut(true). Button handlers
 * are attached on the first AnimateIn only, so later showings reuse them.
 */
using System;
using UnityEngine;

public class AskForReviewPanel : StackablePanel<AskForReviewPanel> {

	[SerializeField]
	private tk2dUIItem _okBtn;

	[SerializeField]
	private tk2dUIItem _remindBtn;

	[SerializeField]
	private tk2dUIItem _noBtn;

	private bool _isInitialised;

	public AskForReviewPanel() {
	}

	public override void AnimateIn(float offset = 0) {
		base.AnimateIn(offset);

		// The flag stops the handlers from being added again each time the panel is shown, which
		// would run a choice more than once per click.
		if(!_isInitialised) {
			_isInitialised = true;

			_okBtn.OnClick += HandleOkOnClick;
			_remindBtn.OnClick += HandleRemindOnClick;
			_noBtn.OnClick += HandleNoOnClick;
		}
	}

	private void HandleOkOnClick() {
		// int.MaxValue is the largest value the timestamp field can hold, whereas the Remind
		// choice sets server time plus 21600.
		SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.AskForReviewHibernateTimestamp = int.MaxValue;
		SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();

		if(GameGlobals.ActivateAnalytics) {
			GA.API.Design.NewEvent("Review: Ok");
			Mixpanel.SendEvent("Review", new string[] { "Type" }, new object[] { "Ok" });
		}

		Application.OpenURL(GameGlobals.APP_STORE_URL);
		AnimateOut(true);
	}

	private void HandleRemindOnClick() {
		// 6 hours
		SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.AskForReviewHibernateTimestamp = SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp + 6 * 60 * 60;
		SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();

		if(GameGlobals.ActivateAnalytics) {
			GA.API.Design.NewEvent("Review: Remind");
			Mixpanel.SendEvent("Review", new string[] { "Type" }, new object[] { "Remind" });
		}
		
		AnimateOut(true);
	}

	private void HandleNoOnClick() {
		SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.AskForReviewHibernateTimestamp = int.MaxValue;
		SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();

		if(GameGlobals.ActivateAnalytics) {
			GA.API.Design.NewEvent("Review: No");
			Mixpanel.SendEvent("Review", new string[] { "Type" }, new object[] { "No" });
		}
		
		AnimateOut(true);
	}
}
