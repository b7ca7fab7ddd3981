/*
 * Holds unit data, a summon-shop ad image and premium gacha highlights fetched from the web
 * server, as a singleton that survives scene loads. Start waits until PersistentDataController is
 * initialised, then requests the unit data and the ad image; Reset zeroes the timestamp and runs
 * Start again. The unit data request sends a fresh IV, decrypts the reply with that IV, parses it
 * as JSON, and stores the units, timestamp and version. Highlights are fetched only on demand and
 * reported through a bool callback.
 */
using UnityEngine;
using System.Collections;
using Newtonsoft.Json;
using System.Collections.Generic;
using System;


public class UnitDataService : SolvaraMonoSingleton<UnitDataService>
{
    /// <summary>
    /// Invoked only when the ad request returns a non-null texture, after _summonShopAdImage has
    /// been set.
    /// </summary>
    public Action OnGetSummonShopAdComplete;

	Texture2D _summonShopAdImage = null;

	public List<SummonHighlightsData> _premiumGachaHighlights;
    public Texture2D SummonShopAdImage { get { return _summonShopAdImage; } }
    public List<SummonHighlightsData> PremiumGachaHighlights { get { return _premiumGachaHighlights; } }

    /// <summary>
    /// Zero means no unit data is held. It is zeroed at the start of every pull, so
    /// IsUnitDataPulled reads false while a request is in flight.
    /// </summary>
    int _lastPulledTimestamp = 0;
    

    protected override void Awake()
    {
        base.Awake();
        DontDestroyOnLoad(this);
    }

    public bool IsInitialised
    {
		get
		{
            // A reply with a zero Timestamp, or an ad request that returns no texture, keeps this
            // false.
            return (_lastPulledTimestamp > 0 && _summonShopAdImage != null);
		}
    }

    public bool IsUnitDataPulled
    {
        get { return _lastPulledTimestamp > 0; }
    }

    public int LastPulledTimestamp { get { return _lastPulledTimestamp; } }

    public void Reset()
    {
        _lastPulledTimestamp = 0;
        // Restarting the coroutine repeats the wait and both requests; an ad image from before
        // stays set in the meantime.
        StartCoroutine(Start());
    }

    public UnitData GetLocalGameUnitData(int unitNum)
    {
        // Unit numbers are 1-based, so unit 1 reads index 0. The upper bound includes the last
        // element, so for a 10-entry array 1 to 10 pass.
        if (unitNum > 0 && unitNum <= SolvaraMonoSingleton<PersistentDataController>.Instance.Units.Length)
        {
            return SolvaraMonoSingleton<PersistentDataController>.Instance.Units[unitNum - 1];
        }
        else
        {
            if (Debug.isDebugBuild)
            {
                Debug.LogError("Loading out of bounds unit data " + unitNum);
            }

            // Any out-of-range number, such as 0 or Length + 1, falls back to the first unit.
            return SolvaraMonoSingleton<PersistentDataController>.Instance.Units[0];
        }
    }

    IEnumerator Start()
    {
        // Polls once per frame, because the form below reads the stored data version and the
        // user's restart count.
        while (!SolvaraMonoSingleton<PersistentDataController>.Instance.IsInitialised)
        {
            yield return null;
        }

        PullDataFromServer();
        GetSummonShopAdImage();
    }


    /// <summary>
    /// Pulls the unit data from the server.
    /// </summary>
    public void PullDataFromServer()
    {
        if (Debug.isDebugBuild)
        {
            Debug.Log("Pulling unit data from server");
        }

        // Setup WWW request.
        WWWForm form = new WWWForm();

        // A new IV is made for each request. The closure keeps it so the reply can be decrypted
        // with the same value.
        var iv = SolvaraAES.Instance.GenerateEncryptionVectorString();
        form.AddField("iv", iv);
        // Tells the server which unit data version the client already holds.
        form.AddField("dataVersion", SolvaraMonoSingleton<PersistentDataController>.Instance.LocalFileVersions.UnitData);
        form.AddField("build", GameGlobals.Build.ToString());
        form.AddField("restarts", SolvaraMonoSingleton<PersistentDataController>.Instance.User.RestartVersion);





        _lastPulledTimestamp = 0;
        string url = GameGlobals.WebServerAddr + "/dataUnits.php";

        // The callback's bool reports to RepeatIfUnsucessfulJob whether the call succeeded.
        WWWUtility.RepeatIfUnsucessfulJob(
            url,
            form,
            (www) =>
            {
                if (www.error != null)
                {
                    Debug.LogError("WWW call to [" + www.url + "] resulted in error [" + www.error + "]!");

                    return false;
                }
                else if (www.text.StartsWith("error:"))
                {
                    // A body starting with "error:" is a plain-text failure from the server, so it
                    // is rejected before decryption.
                    Debug.LogError("WWW call to [" + www.url + "] resulted in error [" + www.text + "]!");
                    return false;
                }

        // Process WWW response
        try
        {
                    var ret = SolvaraAES.Instance.Decrypt(www.text,iv);

                    if (Debug.isDebugBuild)
                    {
                        Debug.Log("dataUnits.php: " + ret);
                    }
				
                    var unitData = JsonConvert.DeserializeObject<UnitDataReturnCall>(ret);
		
                    // Copy in new values
                    if (unitData != null)
		    {
			_lastPulledTimestamp = unitData.Timestamp;
					
                        // A null Units array keeps the units already held, while the timestamp is
                        // still updated.
                        if (unitData.Units != null) {
                            SolvaraMonoSingleton<PersistentDataController>.Instance.Units = unitData.Units;
                        }
		    }

                    // The stored version is sent as dataVersion on the next pull.
                    SolvaraMonoSingleton<PersistentDataController>.Instance.LocalFileVersions.UnitData = unitData.Version;

                    return true;
		}
		catch(Exception ex)
		{
			Debug.LogError(ex.Message);
			return false;
		}

	}	);
}
#region Contents Auto Refresh

/// <summary>
/// Shape of the decrypted dataUnits.php reply. Json.NET matches these field names.
/// </summary>
public class UnitDataReturnCall
{
    public int Timestamp;
    public int Version;

    public UnitData[] Units;
}


public void GetSummonShopAdImage()
{
    // Setup WWW request.
    WWWForm form = new WWWForm();

    form.AddField("build", GameGlobals.Build.ToString());
    form.AddField("restarts", SolvaraMonoSingleton<PersistentDataController>.Instance.User.RestartVersion);

    form.AddField("language", (int)SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage);
    if (tk2dCamera.Instance != null)
    {
        // Height over width: a 1920 by 1080 extent gives about 1.78, which is above 1.75, so
        // "large" is sent.
        if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f)
        {
            form.AddField("large", 1);
        }
    }

    // The user id is added only when persistent data is initialised and a MongoId exists.
    if (SolvaraMonoSingleton<PersistentDataController>.Instance.IsInitialised)
    {
        if (SolvaraMonoSingleton<PersistentDataController>.Instance.User != null
            && SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId != null)
        {
            form.AddField("user", SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId);
        }
    }

    // Uses the HTTP address, and the reply is read as a texture without decryption.
    string url = GameGlobals.WebServerAddrHttp + "/imageSummonPanelAd.php";

    WWWUtility.RepeatIfUnsucessfulJob(
        url,
    form,
    (www) =>
    {
        if (www.error != null)
        {
            Debug.LogError("WWW call to [" + www.url + "] resulted in error [" + www.error + "]!");

            return false;
        }
        else if (www.texture == null) //it is ok to be null
        {
            // A missing texture still counts as success. The old image is kept and
            // OnGetSummonShopAdComplete is not raised.
            return true;
        }

        _summonShopAdImage = www.texture;
        if (OnGetSummonShopAdComplete != null)
        {
            OnGetSummonShopAdComplete();
        }


        return true;
    }
);
}

#endregion

/// <summary>
/// Calls onComplete(true) after a successful parse, and onComplete(false) when decryption or
/// parsing throws. Network errors and "error:" bodies return false without calling onComplete.
/// </summary>
public void GetSummonShopHighlights(Action<bool> onComplete)
{    
   
    WWWForm form = new WWWForm();

    form.AddField("build", GameGlobals.Build.ToString());
    form.AddField("restarts", SolvaraMonoSingleton<PersistentDataController>.Instance.User.RestartVersion);
    form.AddField("user", SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId);
    var iv = SolvaraAES.Instance.GenerateEncryptionVectorString();
    form.AddField("iv", iv);

    string url = GameGlobals.WebServerAddr + "/dataGachaHighlights.php";


    WWWUtility.DialogIfUnsucessfulJob(
        url,
    form,true,true,
    (www) =>
    {
        if (www.error != null)
        {
            Debug.LogError("WWW call to [" + www.url + "] resulted in error [" + www.error + "]!");

            return false;
        }
        else if (www.text.StartsWith("error:"))
        {
            Debug.LogError("WWW call to [" + www.url + "] resulted in error [" + www.text + "]!");
            return false;
        }

        try
        {
            var ret = SolvaraAES.Instance.Decrypt(www.text, iv);
            if (Debug.isDebugBuild)
            {
                Debug.Log("dataGachaHighlights.php: " + ret);
            }
            // Replaces the whole list. A JSON "null" body leaves it null.
            _premiumGachaHighlights = JsonConvert.DeserializeObject<List<SummonHighlightsData>>(ret);

            if (onComplete != null)
            {
                onComplete(true);
            }
        }
        catch
        {
            if (onComplete != null)
            {
                onComplete(false);
            }
            // A parse failure is still returned as true to the job, so onComplete(false) is the
            // only signal of it.
            return true;
        }
        
        return true;
    }
);
}
}
