/*
 * Stackable panel that shows a batch of rewards as icons above a text listing, and closes on OK.
 * Setting Rewards lays out and fills the icon slots, builds one text line per reward, and sizes
 * the background and OK button to the count. AnimateIn plays a sound and starts an endless flare
 * rotation; AnimateOut destroys that tween if it is running.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Prime31;

public class PanelRewardCollection : StackablePanel<PanelRewardCollection> {
	
	[SerializeField] private AudioClip _sfx;
	[SerializeField] private tk2dSpriteCollectionData _guiCollection;
	[SerializeField] private Transform _flareSpriteTransform;
	[SerializeField] private tk2dSlicedSprite _bgSlicedSprite;
	
	[SerializeField] private tk2dTextMesh TitleTextMesh;
	[SerializeField] private tk2dTextMesh DialogBoxText;
	[SerializeField] private tk2dUIItem OkBtn;
	public PanelRewardCollectionIcon[] Icons;
	
	private Tween _flareTween;
	
	public RewardData[] Rewards {
		set {
			StringBuilder sb = new StringBuilder(128);
			
			// The loop is bounded by Icons.Length, so rewards beyond the slot count get neither an
			// icon nor a text line, though the background sizing still counts them.
			for(int i = 0 ; i < Icons.Length ; i++) {
				if(i < value.Length) {
					if(i > 0) {
						sb.Append("\n");
					}
					
					Icons[i].gameObject.SetActive(true);
					
					if(value[i].Type == RewardData.RewardTypeEnum.Unit) {
						// A unit reward's first param is its unit number, used for the icon
						// collection, the sprite name and the displayed name.
						tk2dSpriteCollectionData iconCollection = (tk2dSpriteCollectionData) SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(value[i].Params[0]);
						Icons[i].Icon.SetSprite(iconCollection, value[i].Params[0].ToString());
						sb.Append(SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(value[i].Params[0]).Name+ " x "+ value[i].Qty);
					}
					else {
						Icons[i].Icon.SetSprite(_guiCollection, value[i].ItemIcon);
						// The regex puts a space before each capital that is not at a word start,
						// so an enum name like AbcDef reads "Abc Def".
						sb.Append(Regex.Replace(value[i].Type.ToString(), "(\\B[A-Z])", " $1")+ " x "+ value[i].Qty);
					}
					
					if(value[i].Qty > 1) {
						Icons[i].QtyTextMesh.text = value[i].Qty.ToString();
					}
					else {
						Icons[i].QtyTextMesh.text = string.Empty;
					}
					
					Vector3 pos = Icons[i].transform.localPosition;
					// Icons are centred at a spacing of 136. Three rewards give x = −136, 0 and
					// 136.
					pos.x = 136*i - (value.Length - 1)*68;
					Icons[i].transform.localPosition = pos;
				}
				else {
					Icons[i].gameObject.SetActive(false);
				}
			}
			
			DialogBoxText.text = sb.ToString();
			
			// Integer division makes the width grow only in steps of six rewards: 5 rewards give
			// 800 and 6 give 1050. The height and the OK button's offset change by 40 per reward
			// beyond the first.
			_bgSlicedSprite.dimensions = new Vector2(800 + value.Length / 6 * 250, 600 + (value.Length - 1) * 40);
			OkBtn.transform.localPosition = new Vector3(0, -185 - (value.Length - 1) * 40, OkBtn.transform.localPosition.z);
		}
	}
	
	void Start() {
		OkBtn.OnClick += HandleOkBtnButtonPressedEvent;
	}
	
	public override void AnimateIn(float offset = 0) {
		base.AnimateIn(offset);
		tk2dUIAudioManager.Instance.Play(_sfx);
		
		// One full turn every 20 s; -1 iterations repeats indefinitely until AnimateOut destroys
		// the tween.
		_flareTween = Go.to(_flareSpriteTransform, 20f, new TweenConfig().localRotation(new Vector3(0f, 0f, -360f), false).setIterations(-1));
	}

	public override void AnimateOut(bool setInactive) {
		if(_flareTween != null && _flareTween.state == TweenState.Running) {
			_flareTween.destroy();
			_flareTween = null;
		}
		
		base.AnimateOut(setInactive);
	}
	
	void HandleOkBtnButtonPressedEvent() {
		AnimateOut(true);
	}
	
}
