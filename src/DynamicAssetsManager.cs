/*
 * Loads the unit sprite collections and three skill asset bundles that the game needs, and serves
 * them by unit number through one persistent singleton. Start waits for PersistentDataController
 * (and UnitDataService, except in one editor case), then calls PullHashes to get a server map of
 * CRCs per bundle. It then downloads the three skill bundles one after another, followed by the
 * portrait, icon, creep and disc bundles in that order. Every download writes the shared fields
 * _wwwBuf, _curLoadingBundleIdx, _totalBundles and _bundleType, which a loading screen can read
 * through the public properties. In each sprite category, slot 0 comes from local tk2d resources,
 * and higher slots are filled later by ContinuationManager callbacks. PullLanguagePack fetches an
 * encrypted translation pack on its own, and GetFontData swaps PassionOne fonts for Arabic ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using ArabicSupport;
using Newtonsoft.Json;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Downloads TK2DSpriteCollections asynchronously
/// Exposes a static instance for the collections
/// </summary>
public class DynamicAssetsManager : SolvaraMonoSingleton<DynamicAssetsManager>
{
	/// <summary>
	/// Sent as the "dataPHP" parameter in PullLanguagePack, and only when the preferred language is
	/// Arabic. It is a public static, so other code can change it before a pull.
	/// </summary>
	public static string ArabicPHPFilePath = "includeArabicTranslation.php";

	/// <summary>
	/// Maps a bundle name such as "android_ss" or "android_portraits2" to its CRC. It stays null
	/// until the PullHashes reply has been parsed, and Start polls it for that reason. Reset sets
	/// it back to null. A name missing from the map gives crc 0 through TryGetValue.
	/// </summary>
	private Dictionary<string, uint>	_crcs;
	/// <summary>
	/// The three skill bundles stay loaded so LoadSkill can read from them later. Reset unloads
	/// them with Unload(false), which keeps the objects already loaded from them.
	/// </summary>
	private AssetBundle 				_ssBundle;
	private AssetBundle 				_fsBundle;
	private AssetBundle 				_psBundle;
	/// <summary>
	/// GetFontData compares a label's current font against these two PassionOne fonts to decide
	/// which Arabic font replaces it.
	/// </summary>
	public tk2dFontData 				PassionOneFontData;
	public tk2dFontData 				PassionOneBigFontData;
	public tk2dFontData 				ArabicFontData;
	public tk2dFontData 				ArabicBigFontData;
	public tk2dSpriteCollectionData	ArabicGUIPanelButtonsSpriteCollection;

	/// <summary>
	/// Set true only at the very end of Start, after the disc collections. Reset and every rerun of
	/// Start set it back to false.
	/// </summary>
	public bool							IsLoadingComplete{get{return _loadComplete;}}
	/// <summary>
	/// Becomes true once all three skill bundles are loaded, even while the sprite categories are
	/// still downloading.
	/// </summary>
	public bool							IsSkillsLoadingComplete{get{return _ssBundle != null && _fsBundle != null && _psBundle != null;}}
	public bool							IsLanguageLoadingComplete
	{
		get 
		{
			// English needs no download, so this reports true at once. For any other language it
			// waits for a successful PullLanguagePack.
			if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage == Language.English)
				return true; 
			return _languageLoaded;
		}
	}
	/// <summary>
	/// These four properties let a loading UI show progress. They give the category label, the
	/// request in flight (null between bundles and after completion), the index within the category
	/// and the category's bundle count.
	/// </summary>
	public string						CurrentLoadingBundleType{get{return _bundleType;}}
	public UnityEngine.WWW				CurrentWWW{get{return _wwwBuf;}}
	public int							CurrentWWWIdx{get{return _curLoadingBundleIdx;}}
	public int							TotalBundles{get{return _totalBundles;}}
	
	/// <summary>
	/// Each list is indexed by the bundle number stored in UnitData. Slot 0 holds the local
	/// collection. Higher slots are padded with null and filled when their async load finishes. The
	/// capacity of 2 is only the starting size.
	/// </summary>
	public List<tk2dSpriteCollectionData>	_unitsPortraitSpriteCollections = new List<tk2dSpriteCollectionData>(2);
	public List<tk2dSpriteCollectionData>	_unitsIconsSpriteCollections = new List<tk2dSpriteCollectionData>(2);
	public List<tk2dSpriteCollectionData>	_unitsCreepsSpriteCollections = new List<tk2dSpriteCollectionData>(2);
	public List<tk2dSpriteCollectionData>	_unitsDiscsSpriteCollections = new List<tk2dSpriteCollectionData>(2);
	
	private WWW			_wwwBuf;
	private int			_curLoadingBundleIdx;
	private int			_totalBundles;
	private bool		_loadComplete;
	private bool		_languageLoaded;
	private string		_bundleType = string.Empty;

	/// <summary>
	/// Get the unit portrait container based on the unit number
	/// </summary>
	/// <returns>The unit portrait container.</returns>
	/// <param name="unitNum">Unit number</param>
	public tk2dSpriteCollectionData GetPortraitSpriteCollectionByUnit(int unitNum)
	{
		if(_unitsPortraitSpriteCollections == null)
			return null;

		UnitData unitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(unitNum);
		// Clamp pulls an out-of-range bundle number back to the last slot. For example,
		// PortraitBundle 5 with 3 slots reads slot 2. The slot can still be null while its load is
		// pending. unitData is used without a null check here, so the unit must be known to
		// UnitDataService. The list also needs at least one entry.
		return _unitsPortraitSpriteCollections[Mathf.Clamp(unitData.PortraitBundle, 0, _unitsPortraitSpriteCollections.Count-1)];
	}

	/// <summary>
	/// Get the unit portrait icon based on the unit number
	/// </summary>
	/// <returns>The unit portrait icon.</returns>
	/// <param name="unitNum">Unit number</param>
	public tk2dSpriteCollectionData GetIconSpriteCollectionByUnit(int unitNum)
	{
		if(_unitsIconsSpriteCollections == null)
			return null;

		UnitData unitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(unitNum);
		// An unknown unit falls back to slot 0, the collection loaded from local resources.
		if(unitData == null)
			return _unitsIconsSpriteCollections[0];

		// Same clamping as the portrait lookup. For example, IconBundle -1 reads slot 0.
		return _unitsIconsSpriteCollections[Mathf.Clamp(unitData.IconBundle, 0, _unitsIconsSpriteCollections.Count-1)];
	}

	/// <summary>
	/// Get the unit creep sprite based on the unit number
	/// </summary>
	/// <returns>The unit creep sprite.</returns>
	/// <param name="unitNum">Unit number</param>
	public tk2dSpriteCollectionData GetCreepSpriteCollectionByUnit(int unitNum)
	{
		if(_unitsCreepsSpriteCollections == null)
			return null;
		
		UnitData unitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(unitNum);

		// No null check on unitData here either, so the unit number must be known to
		// UnitDataService.
		return _unitsCreepsSpriteCollections[Mathf.Clamp(unitData.CreepBundle, 0, _unitsCreepsSpriteCollections.Count-1)];
	}
	
	/// <summary>
	/// Get the unit disc sprite based on the unit number
	/// </summary>
	/// <returns>The unit disc sprite.</returns>
	/// <param name="unitNum">Unit number</param>
	public tk2dSpriteCollectionData GetDiscsSpriteCollectionByUnit(int unitNum)
	{
		if(_unitsDiscsSpriteCollections == null)
			return null;
		
		UnitData unitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(unitNum);

		return _unitsDiscsSpriteCollections[Mathf.Clamp(unitData.DiscBundle, 0, _unitsDiscsSpriteCollections.Count-1)];
	}
	
	/// <summary>
	/// Chooses the bundle by skill type and loads the named asset as that type's base class. The
	/// matching bundle must already be loaded (see IsSkillsLoadingComplete). Any other type returns
	/// null.
	/// </summary>
	public UnityEngine.Object LoadSkill(SkillType type, string name)
	{
		if(type == SkillType.ss)
			return _ssBundle.Load(name, typeof(SpecialSkillBase));
		else if(type == SkillType.fs)
			return _fsBundle.Load(name, typeof(FriendshipSkillBase));
		else if(type == SkillType.ps)
			return _psBundle.Load(name, typeof(PassiveSkillBase));
		return null;
	}

	/// <summary>
	/// Singleton guard: if an instance is already registered, this new GameObject is destroyed.
	/// Otherwise this one registers itself and survives scene loads.
	/// </summary>
	protected override void Awake()
	{
		if(SolvaraMonoSingleton<DynamicAssetsManager>.Reference != null)
			GameObject.Destroy(gameObject);
		else
		{
			base.Awake();
			GameObject.DontDestroyOnLoad(this);

			// In the editor, when play starts in a scene other than index 0, slot 0 of every
			// category is filled at once. This lets lookups work before Start finishes. The
			// download coroutines later skip any slot that is already non-null.
			if(Application.isEditor && Application.loadedLevel != 0){ // preload screen
				_unitsPortraitSpriteCollections.Add(tk2dSystem.LoadResourceByName<tk2dSpriteCollectionData>("UnitPortraits0SpriteCollection"));
				_unitsIconsSpriteCollections.Add(tk2dSystem.LoadResourceByName<tk2dSpriteCollectionData>("UnitIcons0SpriteCollection"));	
				_unitsCreepsSpriteCollections.Add(tk2dSystem.LoadResourceByName<tk2dSpriteCollectionData>("UnitCreeps0SpriteCollection"));
				_unitsDiscsSpriteCollections.Add(tk2dSystem.LoadResourceByName<tk2dSpriteCollectionData>("UnitDiscs0SpriteCollection"));
			}
		}
	}

	/// <summary>
	/// Puts the manager back into its pre-load state and then reloads everything. Each sprite list
	/// is cut down to slot 0, so the local collections survive and every downloaded slot is fetched
	/// again.
	/// </summary>
	public void Reset()
	{
		_loadComplete = false;
		_crcs = null;
		if(_ssBundle != null)
			_ssBundle.Unload(false);
		if(_fsBundle != null)
			_fsBundle.Unload(false);
		if(_psBundle != null)
			_psBundle.Unload(false);
		_ssBundle = _fsBundle = _psBundle = null;
		if(_unitsPortraitSpriteCollections.Count > 1)
			_unitsPortraitSpriteCollections.RemoveRange(1, _unitsPortraitSpriteCollections.Count-1);
		if(_unitsIconsSpriteCollections.Count > 1)
			_unitsIconsSpriteCollections.RemoveRange(1, _unitsIconsSpriteCollections.Count-1);
		if(_unitsCreepsSpriteCollections.Count > 1)
			_unitsCreepsSpriteCollections.RemoveRange(1, _unitsCreepsSpriteCollections.Count-1);
		if(_unitsDiscsSpriteCollections.Count > 1)
			_unitsDiscsSpriteCollections.RemoveRange(1, _unitsDiscsSpriteCollections.Count-1);
		
		// Start is a coroutine method, so StartCoroutine runs the whole loading sequence again.
		// Unity called it on its own the first time.
		StartCoroutine(Start ());
	}

	IEnumerator Start()
	{
		_loadComplete = false;
		_languageLoaded = false;
		// Persistent data must be ready, because the download coroutines read the unit array and
		// its bundle versions from it.
		while(!SolvaraMonoSingleton<PersistentDataController>.Instance.IsInitialised)
			yield return null;

		// The wait for unit data is skipped only when running in the editor on scene index 2.
		if(!Application.isEditor || Application.loadedLevel != 2)// skip if on preloaded scene
		{
			while(!SolvaraMonoSingleton<UnitDataService>.Instance.IsUnitDataPulled)
				yield return null;
		}

		// Debug builds clear Unity's bundle cache on every run, so each LoadFromCacheOrDownload
		// below fetches again instead of reusing a cached copy.
		if(Debug.isDebugBuild)
		{
			Debug.LogWarning("[EDITOR] Cache cleaning is on. Redundant server bandwith maybe?");
			Caching.CleanCache();
		}
		_bundleType = "Integrity check";
		_totalBundles = 1;
		// PullHashes returns before the reply arrives. This loop polls until its callback assigns
		// _crcs.
		PullHashes();
		while(_crcs == null)
			yield return null;

		_bundleType = "Unit Skills";
		_totalBundles = 3;
		_curLoadingBundleIdx = 0;
		// Each skill coroutine finishes before the next one starts. If one gives up, its bundle
		// field stays null and Start stops here, so IsLoadingComplete stays false.
		yield return StartCoroutine(DownloadAndLoadSSSkillsCoroutine());

		if(_ssBundle == null) // not loaded cache or on internet
			yield break;

		_curLoadingBundleIdx = 1;
		yield return StartCoroutine(DownloadAndLoadFSSkillsCoroutine());
			
		if(_fsBundle == null) // not loaded cache or on internet
			yield break;

		_curLoadingBundleIdx = 2;
		yield return StartCoroutine(DownloadAndLoadPSSkillsCoroutine());

		if(_psBundle == null) // not loaded cache or on internet
			yield break;

		// The sprite categories have no such stop check. Each sets _totalBundles and
		// _curLoadingBundleIdx itself.
		_bundleType = "Portraits";
		yield return StartCoroutine(DownloadAndLoadPortraitsCoroutine());
	
		_bundleType = "Icons";
		yield return StartCoroutine(DownloadAndLoadIconsCoroutine());

		_bundleType = "Creeps";
		yield return StartCoroutine(DownloadAndLoadCreepsCoroutine());

		_bundleType = "Discs";
		yield return StartCoroutine(DownloadAndLoadDiscsCoroutine());

		// Slots above 0 are filled by callbacks after the coroutines return. This waits only for
		// the last disc slot, so other categories' slots may still be pending. With a single disc
		// slot, it was already filled synchronously.
		while(_unitsDiscsSpriteCollections[_unitsDiscsSpriteCollections.Count-1] == null)
			yield return null;

		// Clearing _wwwBuf makes CurrentWWW return null once loading is done, and only then does
		// completion become visible.
		_wwwBuf = null;
		_loadComplete = true;

		// Frees assets left unreferenced after the bundles were unloaded, then forces a garbage
		// collection.
		Resources.UnloadUnusedAssets();
		GC.Collect();
	}

	/// <summary>
	/// Posts the build, the restart version and a fresh IV to the hashes endpoint. The delegate
	/// returns false on a WWW error. Otherwise it decrypts the reply with the same IV, parses it as
	/// JSON into _crcs, and returns true.
	/// </summary>
	public void PullHashes()
	{
		WWWForm form = new WWWForm();
		
		form.AddField ("build", GameGlobals.Build.ToString());
		form.AddField ("restarts", SolvaraMonoSingleton<PersistentDataController>.Instance.User.RestartVersion);
		// The reply is decrypted with this same IV string, so it has to be kept for the callback.
		string iv = SolvaraAES.Instance.GenerateEncryptionVectorString();
		form.AddField ("iv", iv);

		string url = GameGlobals.WebServerAddr + "/dynamicAssetsHashes.php";
		
		WWWUtility.RepeatIfUnsucessfulJob(url, form, delegate(WWW www) {
			if (www.error != null) {
				Debug.LogError("WWW call to [" + www.url + "] resulted in error [" + www.error + "]!");
				return false;
			}
			if(Debug.isDebugBuild)
				Debug.Log("dynamicAssetsHashes.php: " + www.text);
			
			string returnMessage = SolvaraAES.Instance.Decrypt(www.text, iv);

			if(Debug.isDebugBuild)
				Debug.Log(returnMessage);
			_crcs = JsonConvert.DeserializeObject<Dictionary<string, uint>>(returnMessage);

			return true;
		});
	}

	/// <summary>
	/// Downloads one bundle with a retry limit and a stall watchdog. The loop runs while there is
	/// no request, the request has an error, or it is not done. A request with an error is disposed
	/// and dropped, and a new one is started until the limit is reached. The FS and PS coroutines
	/// below follow the same steps and differ only in bundle name, version field and target field.
	/// </summary>
	IEnumerator DownloadAndLoadSSSkillsCoroutine()
	{
		string bundleString = "android_ss";

		uint crc = 0;
		// A name missing from _crcs leaves crc 0, which turns off Unity's CRC check for this
		// download.
		_crcs.TryGetValue(bundleString, out crc);
		// All three skill bundles take their cache version from the first unit's fields, so Units
		// must have at least one entry.
		UnitData unitGameData = SolvaraMonoSingleton<PersistentDataController>.Instance.Units[0];

		int tries = 0;
		_wwwBuf = null;
		// The watchdog compares current progress with this value and time. It resets whenever
		// progress moves.
		float wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
		float wwwProgressLastVal = 0;

		while(_wwwBuf == null || !string.IsNullOrEmpty(_wwwBuf.error) || !_wwwBuf.isDone)
		{
			if(_wwwBuf == null || !string.IsNullOrEmpty(_wwwBuf.error))
			{
				if(_wwwBuf != null && !string.IsNullOrEmpty(_wwwBuf.error))
				{
					Debug.LogWarning(_wwwBuf.error);
					_wwwBuf.Dispose();
					_wwwBuf = null;
					Debug.Log("Cleaning cache");
				}

				// tries counts started requests and is checked before the increment. First pass: 0
				// → start, tries 1. After a failure: 1 → start, tries 2. After a second failure: 2
				// > 1 → error dialog and stop. So each bundle gets at most two requests, and a
				// stalled request counts as one.
				if(tries > 1)
				{
					Debug.LogError("Error: failed to download " + bundleString);
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", 
					                                                        "Sorry... An error has occurred.\nCould you try restarting the game?", 
					                                                        null, null);
					// Leaving here leaves _ssBundle null, and Start stops on that.
					yield break;
				}
				tries++;

				wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
				wwwProgressLastVal = 0;
				if(Application.platform == RuntimePlatform.Android)
				{
					// The current Unix timestamp is added as a query string, so each request URL
					// differs. The version and the CRC from _crcs go to the cache lookup.
					_wwwBuf = WWW.LoadFromCacheOrDownload(GameGlobals.WebServerAddrHttp + "/bundles/" + bundleString + ".unity3d?" + Utility.DateTimeToUnixTimestamp(DateTime.Now), 
					                                      unitGameData.SSBundleVersion, crc);
				}
				else if(Application.platform == RuntimePlatform.WindowsEditor)
				{
					// In the editor the bundle is read from Assets/BundlesExport through a file
					// URL, with no CRC argument.
					_wwwBuf = WWW.LoadFromCacheOrDownload("file://" + Application.dataPath + "/BundlesExport/" + bundleString + ".unity3d", 
					                                      unitGameData.SSBundleVersion);
				}
				else if(Application.platform == RuntimePlatform.IPhonePlayer)
				{
					_wwwBuf = WWW.LoadFromCacheOrDownload(GameGlobals.WebServerAddrHttp + "/bundles/" + bundleString + ".unity3d?" + Utility.DateTimeToUnixTimestamp(DateTime.Now), 
					                                      unitGameData.SSBundleVersion, crc);
				}
				else if(Application.platform == RuntimePlatform.OSXEditor)
				{
					_wwwBuf = WWW.LoadFromCacheOrDownload("file://" + Application.dataPath + "/BundlesExport/" + bundleString + ".unity3d", 
					                                      unitGameData.SSBundleVersion);
				}
				else
					yield break; // breaks cause we cant go forward
				// Low priority on the request's background work.
				_wwwBuf.threadPriority = ThreadPriority.Low;
			}
			
			// Any change in progress resets the 15-second timer. For example, if progress sits at
			// 0.4 from t=10 to t=25.1, the network dialog opens.
			if(_wwwBuf.progress != wwwProgressLastVal) // something happened.
			{
				wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
				wwwProgressLastVal = _wwwBuf.progress;
			}
			else if(Time.timeSinceLevelLoad - wwwProgressLastIncreasedTime > 15f)
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Network Error", 
				                                                        "Unable to connect to server. Could you please check your connection and try again?", 
				                                                        "Ok", null);
				// Waits for the Ok button to be pressed and then released, so the dialog closes
				// only once the press has finished.
				while(!SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.IsPressed)
					yield return null;
				while(SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.IsPressed)
					yield return null;
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut();

				// Dropping the stalled request makes the next pass start a new one, which counts
				// toward tries.
				if(_wwwBuf != null)
					_wwwBuf.Dispose();
				_wwwBuf = null;
			}
			yield return null;
		}
		// Reaching this line means the request is done without an error. The bundle is taken from
		// the request before the request is disposed.
		_ssBundle = _wwwBuf.assetBundle;

		_wwwBuf.Dispose();
	}
	
	IEnumerator DownloadAndLoadFSSkillsCoroutine()
	{
		// Same download steps as the SS coroutine, using FSBundleVersion and storing into
		// _fsBundle.
		string bundleString = "android_fs";		
		
		uint crc = 0;
		_crcs.TryGetValue(bundleString, out crc);
		UnitData unitGameData = SolvaraMonoSingleton<PersistentDataController>.Instance.Units[0];
		
		int tries = 0;
		_wwwBuf = null;
		float wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
		float wwwProgressLastVal = 0;
		while(_wwwBuf == null || !string.IsNullOrEmpty(_wwwBuf.error) || !_wwwBuf.isDone)
		{
			if(_wwwBuf == null || !string.IsNullOrEmpty(_wwwBuf.error))
			{
				if(_wwwBuf != null && !string.IsNullOrEmpty(_wwwBuf.error))
				{
					Debug.LogWarning(_wwwBuf.error);
					_wwwBuf.Dispose();
					_wwwBuf = null;
				}

				// Same two-request limit as the SS coroutine. Giving up leaves _fsBundle null,
				// which stops Start.
				if(tries > 1)
				{
					Debug.LogError("Error: failed to download " + bundleString);
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", 
					                                                        "Sorry... An error has occured.\nCould you try restarting the game?", 
					                                                        null, null);
					yield break;
				}
				tries++;

				wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
				wwwProgressLastVal = 0;
				if(Application.platform == RuntimePlatform.Android)
				{
					_wwwBuf = WWW.LoadFromCacheOrDownload(GameGlobals.WebServerAddrHttp + "/bundles/" + bundleString + ".unity3d?" + Utility.DateTimeToUnixTimestamp(DateTime.Now), 
					                                      unitGameData.FSBundleVersion, crc);
				}
				else if(Application.platform == RuntimePlatform.WindowsEditor)
				{
					_wwwBuf = WWW.LoadFromCacheOrDownload("file://" + Application.dataPath + "/BundlesExport/" + bundleString + ".unity3d", 
					                                      unitGameData.FSBundleVersion);
				}
				else if(Application.platform == RuntimePlatform.IPhonePlayer)
				{
					_wwwBuf = WWW.LoadFromCacheOrDownload(GameGlobals.WebServerAddrHttp + "/bundles/" + bundleString + ".unity3d?" + Utility.DateTimeToUnixTimestamp(DateTime.Now), 
					                                      unitGameData.FSBundleVersion, crc);
				}
				else if(Application.platform == RuntimePlatform.OSXEditor)
				{
					_wwwBuf = WWW.LoadFromCacheOrDownload("file://" + Application.dataPath + "/BundlesExport/" + bundleString + ".unity3d", 
					                                      unitGameData.FSBundleVersion);
				}
				else
						yield break; // breaks cause we cant go forward
				_wwwBuf.threadPriority = ThreadPriority.Low;
			}
			
			if(_wwwBuf.progress != wwwProgressLastVal)
			{
				wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
				wwwProgressLastVal = _wwwBuf.progress;
			}
			else if(Time.timeSinceLevelLoad - wwwProgressLastIncreasedTime > 15f)
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Network Error", 
				                                                        "Unable to connect to server. Could you please check your connection and try again?", 
				                                                        "Ok", null);
				while(!SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.IsPressed)
					yield return null;
				while(SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.IsPressed)
					yield return null;
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut();

				if(_wwwBuf != null)
					_wwwBuf.Dispose();
				_wwwBuf = null;
			}
			yield return null;
		}

		// The bundle is read before Dispose, as in the SS coroutine.
		_fsBundle = _wwwBuf.assetBundle;
		_wwwBuf.Dispose();
		
	}
	
	IEnumerator DownloadAndLoadPSSkillsCoroutine()
	{
		// Same download steps as the SS coroutine, using PSBundleVersion and storing into
		// _psBundle.
		string bundleString = "android_ps";		
		
		uint crc = 0;
		_crcs.TryGetValue(bundleString, out crc);
		UnitData unitGameData = SolvaraMonoSingleton<PersistentDataController>.Instance.Units[0];

		int tries = 0;
		_wwwBuf = null;
		float wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
		float wwwProgressLastVal = 0;
		while(_wwwBuf == null || !string.IsNullOrEmpty(_wwwBuf.error) || !_wwwBuf.isDone)
		{
			if(_wwwBuf == null || !string.IsNullOrEmpty(_wwwBuf.error))
			{
				if(_wwwBuf != null && !string.IsNullOrEmpty(_wwwBuf.error))
				{
					Debug.LogWarning(_wwwBuf.error);
					_wwwBuf.Dispose();
					_wwwBuf = null;
				}

				// Giving up leaves _psBundle null, which stops Start before any sprite category
				// loads.
				if(tries > 1)
				{
					Debug.LogError("Error: failed to download " + bundleString);
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", 
					                                                        "Sorry... An error has occured.\nCould you try restarting the game?", 
					                                                        null, null);
					yield break;
				}
				tries++;

				wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
				wwwProgressLastVal = 0;
				if(Application.platform == RuntimePlatform.Android)
				{
					_wwwBuf = WWW.LoadFromCacheOrDownload(GameGlobals.WebServerAddrHttp + "/bundles/" + bundleString + ".unity3d?" + Utility.DateTimeToUnixTimestamp(DateTime.Now), 
					                                      unitGameData.PSBundleVersion, crc);
				}
				else if(Application.platform == RuntimePlatform.WindowsEditor)
				{
					_wwwBuf = WWW.LoadFromCacheOrDownload("file://" + Application.dataPath + "/BundlesExport/" + bundleString + ".unity3d", 
					                                      unitGameData.PSBundleVersion);
				}
				else if(Application.platform == RuntimePlatform.IPhonePlayer)
				{
					_wwwBuf = WWW.LoadFromCacheOrDownload(GameGlobals.WebServerAddrHttp + "/bundles/" + bundleString + ".unity3d?" + Utility.DateTimeToUnixTimestamp(DateTime.Now), 
					                                      unitGameData.PSBundleVersion, crc);
				}
				else if(Application.platform == RuntimePlatform.OSXEditor)
				{
					_wwwBuf = WWW.LoadFromCacheOrDownload("file://" + Application.dataPath + "/BundlesExport/" + bundleString + ".unity3d", 
					                                      unitGameData.PSBundleVersion);
				}
				else
					yield break; // breaks cause we cant go forward
				_wwwBuf.threadPriority = ThreadPriority.Low;
			}
			
			if(_wwwBuf.progress != wwwProgressLastVal)
			{
				wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
				wwwProgressLastVal = _wwwBuf.progress;
			}
			else if(Time.timeSinceLevelLoad - wwwProgressLastIncreasedTime > 15f)
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Network Error", 
				                                                        "Unable to connect to server. Could you please check your connection and try again?", 
				                                                        "Ok", null);
				while(!SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.IsPressed)
					yield return null;
				while(SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.IsPressed)
					yield return null;
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut();

				if(_wwwBuf != null)
					_wwwBuf.Dispose();
				_wwwBuf = null;
			}
			yield return null;
		}

		// After this, IsSkillsLoadingComplete becomes true.
		_psBundle = _wwwBuf.assetBundle;
		_wwwBuf.Dispose();
	}
	
	/// <summary>
	/// Loads the portrait collections, one bundle per PortraitBundle index used by any unit. Slot 0
	/// comes from resources. Each higher slot is downloaded with the same retry and stall steps as
	/// the skill bundles, then loaded asynchronously.
	/// </summary>
	IEnumerator DownloadAndLoadPortraitsCoroutine()
	{
		List<int> serverBundlesVersion = new List<int>(10);
		// Builds a version per bundle index as the highest version among the units using it. For
		// example, units (bundle 0, v3), (bundle 2, v5) and (bundle 2, v7) give [3, 0, 7]. That
		// makes three bundles, and index 1 is requested with version 0.
		for(int i = 0; i < SolvaraMonoSingleton<PersistentDataController>.Instance.Units.Length; ++i)
		{
			UnitData unitGameData = SolvaraMonoSingleton<PersistentDataController>.Instance.Units[i];
			while(serverBundlesVersion.Count <= unitGameData.PortraitBundle)
				serverBundlesVersion.Add(0);
			serverBundlesVersion[unitGameData.PortraitBundle] = 
				Mathf.Max(serverBundlesVersion[unitGameData.PortraitBundle], unitGameData.PortraitBundleVersion);
		}

		// The list is padded with nulls so that each bundle index has a slot before the async
		// callbacks write into it.
		_totalBundles = serverBundlesVersion.Count;
		for(int i = _unitsPortraitSpriteCollections.Count; i < _totalBundles; ++i)
			_unitsPortraitSpriteCollections.Add(null);

		string portraitBundleName = string.Empty;
		string portraitColName = string.Empty;
		portraitColName = "UnitPortraits";
		portraitBundleName = "android_portraits";
	
		for(int i = 0; i < serverBundlesVersion.Count; ++i)
		{
			_curLoadingBundleIdx = i;
			// Skips slots that are already filled, such as slot 0 after the editor preload in
			// Awake.
			if(_unitsPortraitSpriteCollections[i] != null)
				continue;
			// Slot 0 is never downloaded. It loads synchronously from local tk2d resources.
			if(i == 0){
				_unitsPortraitSpriteCollections[0] = tk2dSystem.LoadResourceByName<tk2dSpriteCollectionData>("UnitPortraits0SpriteCollection");
			}
			else
			{			
				int tries = 0;
				
				uint crc = 0;
				// The CRC key is the bundle name plus the index, for example "android_portraits2".
				_crcs.TryGetValue(portraitBundleName + i, out crc);
				_wwwBuf = null;
				float wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
				float wwwProgressLastVal = 0;
				while(_wwwBuf == null || !string.IsNullOrEmpty(_wwwBuf.error) || !_wwwBuf.isDone)
				{
					if(_wwwBuf == null || !string.IsNullOrEmpty(_wwwBuf.error))
					{
						if(_wwwBuf != null && !string.IsNullOrEmpty(_wwwBuf.error))
						{
							Debug.LogWarning(_wwwBuf.error);
							_wwwBuf.Dispose();
							_wwwBuf = null;
						}
						// Same two-request limit as the skill coroutines. Giving up ends only this
						// category, and Start continues with icons.
						if(tries > 1)
						{
							Debug.LogError("Error: failed to download " + portraitBundleName);
							SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
							SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", 
							                                                        "Sorry... An error has occured.\nCould you try restarting the game?", 
							                                                        null, null);
							yield break;
						}
						tries++;
						
						wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
						wwwProgressLastVal = 0;
						if(Application.platform == RuntimePlatform.Android)
						{	
							// The bundle file name also carries the index, and the cache version
							// is the highest version computed above for that index.
							_wwwBuf = WWW.LoadFromCacheOrDownload(GameGlobals.WebServerAddrHttp + "/bundles/" + portraitBundleName + i + ".unity3d?" + Utility.DateTimeToUnixTimestamp(DateTime.Now),
							                                      serverBundlesVersion[i], crc);
						}
						else if(Application.platform == RuntimePlatform.WindowsEditor)
						{
							_wwwBuf = WWW.LoadFromCacheOrDownload("file://" + Application.dataPath + "/BundlesExport/" + 
							                                      portraitBundleName + i + ".unity3d",
							                                      serverBundlesVersion[i]);
						}
						else if(Application.platform == RuntimePlatform.IPhonePlayer)
						{
							_wwwBuf = WWW.LoadFromCacheOrDownload(GameGlobals.WebServerAddrHttp + "/bundles/" + portraitBundleName + i + ".unity3d?" + Utility.DateTimeToUnixTimestamp(DateTime.Now),
							                                      serverBundlesVersion[i], crc);
						}
						else if(Application.platform == RuntimePlatform.OSXEditor)
						{
							_wwwBuf = WWW.LoadFromCacheOrDownload("file://" + Application.dataPath + "/BundlesExport/" + 
							                                      portraitBundleName + i + ".unity3d",
							                                      serverBundlesVersion[i]);
						}
						else
							yield break; // breaks cause we cant go forward
						_wwwBuf.threadPriority = ThreadPriority.Low;
					}
					
					// Same 15-second stall watchdog as the skill coroutines.
					if(_wwwBuf.progress != wwwProgressLastVal) // something happened.
					{
						wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
						wwwProgressLastVal = _wwwBuf.progress;
					}
					else if(Time.timeSinceLevelLoad - wwwProgressLastIncreasedTime > 15f)
					{
						SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
						SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Network Error", 
						                                                        "Unable to connect to server. Could you please check your connection and try again?", 
						                                                        "Ok", null);
						while(!SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.IsPressed)
							yield return null;
						while(SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.IsPressed)
							yield return null;
						SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut();

						if(_wwwBuf != null)
							_wwwBuf.Dispose();
						_wwwBuf = null;
					}
					yield return null;
				}

				#pragma warning disable 219
				// The lambda captures localI rather than i. C# shares one i across all iterations
				// of a for loop, so capturing i would make the callback write to whatever index
				// the loop had reached by the time it ran.
				int localI = i;
				#pragma warning restore 219
				if(Debug.isDebugBuild)
					UnityEngine.Debug.Log("Loading bundle: UnitPortraits" + i + "SpriteCollection");
				AssetBundle bundle = _wwwBuf.assetBundle;
				// The collection inside bundle n is named "UnitPortraits" + n +
				// "SpriteCollection", for example UnitPortraits2SpriteCollection.
				AssetBundleRequest async = bundle.LoadAsync(portraitColName + i + "SpriteCollection", typeof(tk2dSpriteCollectionData));
				async.priority = 0;
				// The coroutine does not wait for this load. It moves on to the next index while
				// the slot stays null. The callback is registered with async.isDone as its
				// condition. It stores the collection and then unloads the bundle with
				// Unload(false), keeping the loaded collection.
				ContinuationManager.Add(() => async.isDone, () => {
					_unitsPortraitSpriteCollections[localI] = async.asset as tk2dSpriteCollectionData;
					if(Debug.isDebugBuild)
						UnityEngine.Debug.Log("Load bundle complete: UnitPortraits" + localI + "SpriteCollection");

					bundle.Unload(false);
				});				
			}
		}
	}

	/// <summary>
	/// Same steps as the portrait coroutine, applied to IconBundle, IconBundleVersion and
	/// "android_icons" bundles.
	/// </summary>
	IEnumerator DownloadAndLoadIconsCoroutine()
	{
		List<int> serverBundlesVersion = new List<int>(10);
		// Highest IconBundleVersion per IconBundle index, padded with 0 for indices no unit uses.
		for(int i = 0; i < SolvaraMonoSingleton<PersistentDataController>.Instance.Units.Length; ++i)
		{
			UnitData unitGameData = SolvaraMonoSingleton<PersistentDataController>.Instance.Units[i];
			while(serverBundlesVersion.Count <= unitGameData.IconBundle)
				serverBundlesVersion.Add(0);
			serverBundlesVersion[unitGameData.IconBundle] = 
				Mathf.Max(serverBundlesVersion[unitGameData.IconBundle], unitGameData.IconBundleVersion);
		}
		
		_totalBundles = serverBundlesVersion.Count;
		for(int i = _unitsIconsSpriteCollections.Count; i < _totalBundles; ++i)
			_unitsIconsSpriteCollections.Add(null);
		
		string iconsBundleName = string.Empty;
		string iconsColName = string.Empty;
		iconsColName = "UnitIcons";
		iconsBundleName = "android_icons";
		
		for(int i = 0; i < serverBundlesVersion.Count; ++i)
		{
			_curLoadingBundleIdx = i;
			if(_unitsIconsSpriteCollections[i] != null)
				continue;
			if(i == 0){
				// Slot 0 comes from local resources.
				_unitsIconsSpriteCollections[0] = tk2dSystem.LoadResourceByName<tk2dSpriteCollectionData>("UnitIcons0SpriteCollection");
			}
			else
			{				
				int tries = 0;
				
				uint crc = 0;

				_crcs.TryGetValue(iconsBundleName + i, out crc);
				_wwwBuf = null;
				float wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
				float wwwProgressLastVal = 0;
				while(_wwwBuf == null || !string.IsNullOrEmpty(_wwwBuf.error) || !_wwwBuf.isDone)
				{
					if(_wwwBuf == null || !string.IsNullOrEmpty(_wwwBuf.error))
					{
						if(_wwwBuf != null && !string.IsNullOrEmpty(_wwwBuf.error))
						{
							Debug.LogWarning(_wwwBuf.error);
							_wwwBuf.Dispose();
							_wwwBuf = null;
						}
						
						if(tries > 1)
						{
							Debug.LogError("Error: failed to download " + iconsBundleName);
							SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
							SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", 
							                                                        "Sorry... An error has occured.\nCould you try restarting the game?", 
							                                                        null, null);
							yield break;
						}
						tries++;

						// A new request is started only after the failed one has been dropped
						// above.
						if(_wwwBuf == null)
						{
							wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
							wwwProgressLastVal = 0;
							if(Application.platform == RuntimePlatform.Android)
							{
								_wwwBuf = WWW.LoadFromCacheOrDownload(GameGlobals.WebServerAddrHttp + "/bundles/" + iconsBundleName + i + ".unity3d?" + Utility.DateTimeToUnixTimestamp(DateTime.Now),
								                                      serverBundlesVersion[i], crc);
							}
							else if(Application.platform == RuntimePlatform.WindowsEditor)
							{
								_wwwBuf = WWW.LoadFromCacheOrDownload("file://" + Application.dataPath + "/BundlesExport/" + 
								                                      iconsBundleName + i + ".unity3d",
								                                      serverBundlesVersion[i]);
							}
							else if(Application.platform == RuntimePlatform.IPhonePlayer)
							{
								_wwwBuf = WWW.LoadFromCacheOrDownload(GameGlobals.WebServerAddrHttp + "/bundles/" + iconsBundleName + i + ".unity3d?" + Utility.DateTimeToUnixTimestamp(DateTime.Now),
								                                      serverBundlesVersion[i], crc);
							}
							else if(Application.platform == RuntimePlatform.OSXEditor)
							{
								_wwwBuf = WWW.LoadFromCacheOrDownload("file://" + Application.dataPath + "/BundlesExport/" + 
								                                      iconsBundleName + i + ".unity3d",
								                                      serverBundlesVersion[i]);
							}
							else
								yield break; // breaks cause we cant go forward
							_wwwBuf.threadPriority = ThreadPriority.Low;
						}
					}
					
					if(_wwwBuf.progress != wwwProgressLastVal) // something happened.
					{
						wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
						wwwProgressLastVal = _wwwBuf.progress;
					}
					else if(Time.timeSinceLevelLoad - wwwProgressLastIncreasedTime > 15f)
					{
						SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
						SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Network Error", 
						                                                        "Unable to connect to server. Could you please check your connection and try again?", 
						                                                        "Ok", null);
						while(!SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.IsPressed)
							yield return null;
						while(SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.IsPressed)
							yield return null;
						SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut();

						if(_wwwBuf != null)
							_wwwBuf.Dispose();
						_wwwBuf = null;
					}
					yield return null;
				}
				#pragma warning disable 219
				int localI = i;
				#pragma warning restore 219
				if(Debug.isDebugBuild)
					UnityEngine.Debug.Log("Loading bundle: UnitIcons" + i + "SpriteCollection");
				AssetBundle bundle = _wwwBuf.assetBundle;
				// Loads "UnitIcons" + n + "SpriteCollection" from bundle n, without waiting.
				AssetBundleRequest async = bundle.LoadAsync(iconsColName + i + "SpriteCollection", typeof(tk2dSpriteCollectionData));
				async.priority = 0;
				// The slot is filled and the bundle unloaded only when the load reports done.
				ContinuationManager.Add(() => async.isDone, () => {
					_unitsIconsSpriteCollections[localI] = async.asset as tk2dSpriteCollectionData;
					if(Debug.isDebugBuild)
						UnityEngine.Debug.Log("Load bundle complete: UnitIcons" + localI + "SpriteCollection");

					bundle.Unload(false);
				});
			}
		}
	}
	
	/// <summary>
	/// Same steps as the portrait coroutine, applied to CreepBundle, CreepBundleVersion and
	/// "android_creeps" bundles.
	/// </summary>
	IEnumerator DownloadAndLoadCreepsCoroutine()
	{
		List<int> serverBundlesVersion = new List<int>(10);
		// Highest CreepBundleVersion per CreepBundle index.
		for(int i = 0; i < SolvaraMonoSingleton<PersistentDataController>.Instance.Units.Length; ++i)
		{
			UnitData unitGameData = SolvaraMonoSingleton<PersistentDataController>.Instance.Units[i];
			while(serverBundlesVersion.Count <= unitGameData.CreepBundle)
				serverBundlesVersion.Add(0);
			serverBundlesVersion[unitGameData.CreepBundle] = 
				Mathf.Max(serverBundlesVersion[unitGameData.CreepBundle], unitGameData.CreepBundleVersion);
		}
		
		_totalBundles = serverBundlesVersion.Count;
		for(int i = _unitsCreepsSpriteCollections.Count; i < _totalBundles; ++i)
			_unitsCreepsSpriteCollections.Add(null);
		
		string creepsBundleName = string.Empty;
		string creepsColName = string.Empty;
		creepsColName = "UnitCreeps";
		creepsBundleName = "android_creeps";
		
		for(int i = 0; i < serverBundlesVersion.Count; ++i)
		{
			_curLoadingBundleIdx = i;
			if(_unitsCreepsSpriteCollections[i] != null)
				continue;
			if(i == 0){
				_unitsCreepsSpriteCollections[0] = tk2dSystem.LoadResourceByName<tk2dSpriteCollectionData>("UnitCreeps0SpriteCollection");
			}
			else
			{				
				int tries = 0;
				
				uint crc = 0;
				_crcs.TryGetValue(creepsBundleName + i, out crc);
				_wwwBuf = null;
				float wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
				float wwwProgressLastVal = 0;
				while(_wwwBuf == null || !string.IsNullOrEmpty(_wwwBuf.error) || !_wwwBuf.isDone)
				{
					if(_wwwBuf == null || !string.IsNullOrEmpty(_wwwBuf.error))
					{
						if(_wwwBuf != null && !string.IsNullOrEmpty(_wwwBuf.error))
						{
							Debug.LogWarning(_wwwBuf.error);
							_wwwBuf.Dispose();
							_wwwBuf = null;
						}
						
						if(tries > 1)
						{
							Debug.LogError("Error: failed to download " + creepsBundleName);
							SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
							SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", 
							                                                        "Sorry... An error has occured.\nCould you try restarting the game?", 
							                                                        null, null);
							yield break;
						}
						tries++;
						
						// A new request is started only once the previous one is gone.
						if(_wwwBuf == null)
						{
							wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
							wwwProgressLastVal = 0;
							if(Application.platform == RuntimePlatform.Android)
							{	
								_wwwBuf = WWW.LoadFromCacheOrDownload(GameGlobals.WebServerAddrHttp + "/bundles/" + creepsBundleName + i + ".unity3d?" + Utility.DateTimeToUnixTimestamp(DateTime.Now),
								                                      serverBundlesVersion[i], crc);
							}
							else if(Application.platform == RuntimePlatform.WindowsEditor)
							{
								_wwwBuf = WWW.LoadFromCacheOrDownload("file://" + Application.dataPath + "/BundlesExport/" + 
								                                      creepsBundleName + i + ".unity3d",
								                                      serverBundlesVersion[i]);
							}
							else if(Application.platform == RuntimePlatform.IPhonePlayer)
							{
								_wwwBuf = WWW.LoadFromCacheOrDownload(GameGlobals.WebServerAddrHttp + "/bundles/" + creepsBundleName + i + ".unity3d?" + Utility.DateTimeToUnixTimestamp(DateTime.Now),
								                                      serverBundlesVersion[i], crc);
							}
							else if(Application.platform == RuntimePlatform.OSXEditor)
							{
								_wwwBuf = WWW.LoadFromCacheOrDownload("file://" + Application.dataPath + "/BundlesExport/" + 
								                                      creepsBundleName + i + ".unity3d",
								                                      serverBundlesVersion[i]);
							}
							else
								yield break; // breaks cause we cant go forward
							_wwwBuf.threadPriority = ThreadPriority.Low;
						}
					}
					
					if(_wwwBuf.progress != wwwProgressLastVal) // something happened.
					{
						wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
						wwwProgressLastVal = _wwwBuf.progress;
					}
					else if(Time.timeSinceLevelLoad - wwwProgressLastIncreasedTime > 15f)
					{
						SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
						SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Network Error", 
						                                                        "Unable to connect to server. Could you please check your connection and try again?", 
						                                                        "Ok", null);
						while(!SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.IsPressed)
							yield return null;
						while(SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.IsPressed)
							yield return null;
						SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut();

						if(_wwwBuf != null)
							_wwwBuf.Dispose();
						_wwwBuf = null;
					}
					yield return null;
				}
				#pragma warning disable 219
				int localI = i;
				#pragma warning restore 219
				if(Debug.isDebugBuild)
					UnityEngine.Debug.Log("Loading bundle: UnitCreeps" + i + "SpriteCollection");
				AssetBundle bundle = _wwwBuf.assetBundle;
				// Reads the collection "UnitCreeps" + n + "SpriteCollection" from the same bundle
				// held in the bundle variable.
				AssetBundleRequest async = _wwwBuf.assetBundle.LoadAsync(creepsColName + i + "SpriteCollection", typeof(tk2dSpriteCollectionData));
				async.priority = 0;
				// Fills slot localI when the load completes, then unloads the bundle while keeping
				// the loaded collection.
				ContinuationManager.Add(() => async.isDone, () => {
					_unitsCreepsSpriteCollections[localI] = async.asset as tk2dSpriteCollectionData;
					if(Debug.isDebugBuild)
						UnityEngine.Debug.Log("Load bundle complete: UnitCreeps" + localI + "SpriteCollection");

					bundle.Unload(false);
				});
			}
		}
	}

	/// <summary>
	/// Same steps as the portrait coroutine, applied to DiscBundle, DiscBundleVersion and
	/// "android_discs" bundles. Start waits on this category's last slot.
	/// </summary>
	IEnumerator DownloadAndLoadDiscsCoroutine()
	{
		List<int> serverBundlesVersion = new List<int>(10);
		// Highest DiscBundleVersion per DiscBundle index.
		for(int i = 0; i < SolvaraMonoSingleton<PersistentDataController>.Instance.Units.Length; ++i)
		{
			UnitData unitGameData = SolvaraMonoSingleton<PersistentDataController>.Instance.Units[i];
			while(serverBundlesVersion.Count <= unitGameData.DiscBundle)
				serverBundlesVersion.Add(0);
			serverBundlesVersion[unitGameData.DiscBundle] = 
				Mathf.Max(serverBundlesVersion[unitGameData.DiscBundle], unitGameData.DiscBundleVersion);
		}
		
		_totalBundles = serverBundlesVersion.Count;
		for(int i = _unitsDiscsSpriteCollections.Count; i < _totalBundles; ++i)
			_unitsDiscsSpriteCollections.Add(null);
		
		string discsBundleName = string.Empty;
		string discsColName = string.Empty;
		discsColName = "UnitDiscs";
		discsBundleName = "android_discs";
		
		for(int i = 0; i < serverBundlesVersion.Count; ++i)
		{
			_curLoadingBundleIdx = i;
			if(_unitsDiscsSpriteCollections[i] != null)
				continue;
			if(i == 0) 
			{
				_unitsDiscsSpriteCollections[0] = tk2dSystem.LoadResourceByName<tk2dSpriteCollectionData>("UnitDiscs0SpriteCollection");
			}
			else
			{				
				int tries = 0;
				
				uint crc = 0;
				_crcs.TryGetValue(discsBundleName + i, out crc);
				_wwwBuf = null;
				float wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
				float wwwProgressLastVal = 0;
				while(_wwwBuf == null || !string.IsNullOrEmpty(_wwwBuf.error) || !_wwwBuf.isDone)
				{
					if(_wwwBuf == null || !string.IsNullOrEmpty(_wwwBuf.error))
					{
						if(_wwwBuf != null && !string.IsNullOrEmpty(_wwwBuf.error))
						{
							Debug.LogWarning(_wwwBuf.error);
							_wwwBuf.Dispose();
							_wwwBuf = null;
						}
						if(tries > 1)
						{
							Debug.LogError("Error: failed to download " + discsBundleName);
							SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
							SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", 
							                                                        "Sorry... An error has occured.\nCould you try restarting the game?", 
							                                                        null, null);
							yield break;
						}
						tries++;
						
						// A new request is started only after the failed one has been dropped.
						if(_wwwBuf == null)
						{
							wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
							wwwProgressLastVal = 0;
							if(Application.platform == RuntimePlatform.Android)
							{
								_wwwBuf = WWW.LoadFromCacheOrDownload(GameGlobals.WebServerAddrHttp + "/bundles/" + discsBundleName + i + ".unity3d?" + Utility.DateTimeToUnixTimestamp(DateTime.Now),
								                                      serverBundlesVersion[i], crc);
							}
							else if(Application.platform == RuntimePlatform.WindowsEditor)
							{
								_wwwBuf = WWW.LoadFromCacheOrDownload("file://" + Application.dataPath + "/BundlesExport/" + 
								                                      discsBundleName + i + ".unity3d",
								                                      serverBundlesVersion[i]);
							}
							else if(Application.platform == RuntimePlatform.IPhonePlayer)
							{
								_wwwBuf = WWW.LoadFromCacheOrDownload(GameGlobals.WebServerAddrHttp + "/bundles/" + discsBundleName + i + ".unity3d?" + Utility.DateTimeToUnixTimestamp(DateTime.Now),
								                                      serverBundlesVersion[i], crc);
							}
							else if(Application.platform == RuntimePlatform.OSXEditor)
							{
								_wwwBuf = WWW.LoadFromCacheOrDownload("file://" + Application.dataPath + "/BundlesExport/" + 
								                                      discsBundleName + i + ".unity3d",
								                                      serverBundlesVersion[i]);
							}
							else
								yield break; // breaks cause we cant go forward
							_wwwBuf.threadPriority = ThreadPriority.Low;
						}
					}
					
					if(_wwwBuf.progress != wwwProgressLastVal) // something happened.
					{
						wwwProgressLastIncreasedTime = Time.timeSinceLevelLoad;
						wwwProgressLastVal = _wwwBuf.progress;
					}
					else if(Time.timeSinceLevelLoad - wwwProgressLastIncreasedTime > 15f)
					{
						SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
						SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Network Error", 
						                                                        "Unable to connect to server. Could you please check your connection and try again?", 
						                                                        "Ok", null);
						while(!SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.IsPressed)
							yield return null;
						while(SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.IsPressed)
							yield return null;
						SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut();

						if(_wwwBuf != null)
							_wwwBuf.Dispose();
						_wwwBuf = null;
					}
					yield return null;
				}
				#pragma warning disable 219
				int localI = i;
				#pragma warning restore 219
				if(Debug.isDebugBuild)
					UnityEngine.Debug.Log("Loading bundle: UnitDiscs" + i + "SpriteCollection");
				AssetBundle bundle = _wwwBuf.assetBundle;
				AssetBundleRequest async = _wwwBuf.assetBundle.LoadAsync(discsColName + i + "SpriteCollection", typeof(tk2dSpriteCollectionData));
				async.priority = 0;
				// When the last slot's callback runs, the wait loop at the end of Start can
				// finish.
				ContinuationManager.Add(() => async.isDone, () => {
					_unitsDiscsSpriteCollections[localI] = async.asset as tk2dSpriteCollectionData;
					if(Debug.isDebugBuild)
						UnityEngine.Debug.Log("Load bundle complete: UnitDiscs" + localI + "SpriteCollection");

					bundle.Unload(false);
				});
			}
		}
	}
	
	/// <summary>
	/// Fetches a translation pack for the user's preferred language and stores it in
	/// PersistentDataController. forcePull skips both early returns below.
	/// </summary>
	public void PullLanguagePack(bool forcePull=false)
	{
		if(Debug.isDebugBuild)
			UnityEngine.Debug.Log("Pulling language pack from server");
		// Returns with no request when both the wanted language and the stored pack are English.
		if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage == Language.English
		   && SolvaraMonoSingleton<PersistentDataController>.Instance.LanguagePack.CurrentLanguage == Language.English
		   && !forcePull)
			return;
		if(_languageLoaded && !forcePull)
			return;
		
		// Cleared while the request is in flight, so IsLanguageLoadingComplete reports false for
		// languages other than English until the callback succeeds.
		_languageLoaded = false;
		
		WWWForm form = new WWWForm ();
		string iv = SolvaraAES.Instance.GenerateEncryptionVectorString();
		
		
		form.AddField ("build", GameGlobals.Build.ToString());
		form.AddField ("restarts", SolvaraMonoSingleton<PersistentDataController>.Instance.User.RestartVersion);
		form.AddField ("iv", iv);

		

		// These parameters go to the server as encrypted JSON in the "data" field, under the same
		// IV as the form.
		Hashtable parameters = new Hashtable(4);
		parameters["user"] = SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId;
		switch(SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage)
		{
			case Language.Arabic:
				// Sends the stored pack's version only if that pack is already Arabic. Otherwise
				// it sends 0.
				if(SolvaraMonoSingleton<PersistentDataController>.Instance.LanguagePack.CurrentLanguage == Language.Arabic)
					parameters["dataVersion"] = SolvaraMonoSingleton<PersistentDataController>.Instance.LanguagePack.Version;
				else
					parameters["dataVersion"] = 0;
				parameters["dataPHP"] = ArabicPHPFilePath;
				parameters["preferredLanguage"] = SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage;
				break;
			case Language.English:
				parameters["preferredLanguage"] = SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage;
				break;
				
			// Languages other than Arabic and English return with no request, and _languageLoaded
			// stays false.
			default:
				return;
		}
		
		form.AddField("data", SolvaraAES.Instance.Encrypt(JsonConvert.SerializeObject(parameters), iv));
		form.AddField("iv", iv);

		// The timestamp query string makes each request URL differ.
		string url = GameGlobals.WebServerAddrHttp + "/dataLanguage.php?" + Utility.DateTimeToUnixTimestamp(DateTime.Now);
		WWWUtility.RepeatIfUnsucessfulJob(url, form, delegate(WWW www) {
			if (www.error != null) {
				Debug.LogError("WWW call to [" + www.url + "] resulted in error [" + www.error + "]!");
				return false;
			}
			else
			{
				// A plain-text reply starting with "error:" counts as a failure before any
				// decryption is tried.
				if(www.text.StartsWith("error:"))
				{
					Debug.LogError("WWW call to [" + www.url + "] resulted in error [" + www.text + "]!");
					return false;
				}
				
				if(Debug.isDebugBuild)
					Debug.Log("dataLanguage.php: " + www.text);
				// Decryption or JSON parsing failures are caught and reported as a failed job.
				try
				{
					string returnMessage = SolvaraAES.Instance.Decrypt(www.text, iv);
					
					if(Debug.isDebugBuild)
						Debug.Log("dataLanguage.php: " + returnMessage);
					TranslationData deserializedPack = JsonConvert.DeserializeObject<TranslationData>(returnMessage);
					// When the stored pack is already in the preferred language and the reply's
					// version is not newer, the stored pack is kept. For example, stored 4 and
					// received 4 keeps the old pack but still marks loading done.
					if(SolvaraMonoSingleton<PersistentDataController>.Instance.LanguagePack.CurrentLanguage == 
					   SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage
					   && deserializedPack.Version <= SolvaraMonoSingleton<PersistentDataController>.Instance.LanguagePack.Version)
					{
						_languageLoaded = true;
						return true;
					}


					// The new pack replaces the stored one and is saved locally.
					SolvaraMonoSingleton<PersistentDataController>.Instance.LanguagePack = deserializedPack;
					_languageLoaded = true;
					SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
					// && binds tighter than ||. So this reloads scene 0 when MongoId is null
					// whatever the language, or when MongoId is empty and the language is not
					// English.
					if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId == null 
					   || SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId.Length <= 0
					   && SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage != Language.English)
					{
						if(Debug.isDebugBuild)
							Debug.Log("Preload Scene reload lang pack reloaded");
						Application.LoadLevel(0);
					}
					return true;
				}
				catch(Exception e)
				{
					Debug.LogError("WWW call to [" + www.url + "] could not be applied [" + e.Message + "]!");
					return false;
				}
			}
		});
	}

	/// <summary>
	/// Chooses the font for a piece of text. Digits and punctuation always get the regular
	/// PassionOne font, even when curFontData is the big one. Under Arabic, the big PassionOne font
	/// maps to ArabicBig and the regular one to Arabic. Any other font, and every other language,
	/// returns curFontData unchanged.
	/// </summary>
	public tk2dFontData GetFontData(bool isDigitOrPunc, tk2dFontData curFontData)
	{
		if(isDigitOrPunc)
			return PassionOneFontData;

		switch(SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage)
		{
			case Language.Arabic:
				if(curFontData == PassionOneBigFontData)
					return ArabicBigFontData;
				else if(curFontData == PassionOneFontData)
					return ArabicFontData;
				break;
			default: 
				return curFontData;
		}
		return curFontData;
	}
}
