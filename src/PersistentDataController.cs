/*
 * Singleton that keeps the player's saved state in memory for the whole app run and persists it as
 * one encrypted JSON file under Application.persistentDataPath. Start builds the file path and
 * loads the file. It fills any missing section with an empty default and then raises
 * IsInitialised, which other components poll before they touch the data. The typed properties read
 * and write sections of the single in-memory DataStructure. SaveLocalData writes synchronously,
 * SaveLocalDataAsync writes on a new thread, and pausing the app triggers a synchronous save.
 */
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Per-file version numbers for the locally held unit and world data, stored inside the save. Both
/// are 0 when created empty.
/// </summary>
[System.Serializable]
public class MonitoredDataFilesVersion
{
    public int UnitData;
    public int WorldData;
}

[System.Serializable]
public class PersistentDataController : SolvaraMonoSingleton<PersistentDataController>
{
    /// <summary>
    /// Root object serialized as the whole save file, so every field here becomes part of the saved
    /// JSON.
    /// </summary>
    [System.Serializable]
    private class DataStructure
    {
        public UserData User;
        public UnitData[] Units;
        public WorldData[] Worlds;
        public TranslationData LanguagePack = new TranslationData();
        public SaveGameState SaveGame;
        public UserPreference UserPref;
        public MonitoredDataFilesVersion LocalFileVersions;
    }

    /// <summary>
    /// Appended directly to Application.persistentDataPath, which is why it starts with a slash.
    /// </summary>
    private static readonly string SAVE_PATH = "/gameData.dat";

    private string _persistentDataPath;
    private DataStructure _data;
    private bool _isInitialised;

    public bool IsInitialised
    {
        get { return _isInitialised; }
    }

    public UserData User
    {
        get
        {
            // Each getter returns null until LoadLocalData has run. After loading, User, Units,
            // Worlds, UserPref and LocalFileVersions are non-null, while SaveGame may still be
            // null.
            if (_data == null)
                return null;

            return _data.User;
        }
        set { _data.User = value; }
    }

    public UnitData[] Units
    {
        get
        {
            if (_data == null)
                return null;

            return _data.Units;
        }
        set { _data.Units = value; }
    }

    public WorldData[] Worlds
    {
        get
        {
            if (_data == null)
                return null;

            return _data.Worlds;
        }
        set { _data.Worlds = value; }
    }

    public TranslationData LanguagePack
    {
        get
        {
            if (_data == null)
                return null;

            return _data.LanguagePack;
        }
        set { _data.LanguagePack = value; }
    }

    public SaveGameState SaveGame
    {
        get
        {
            if (_data == null)
                return null;

            return _data.SaveGame;
        }
        set { _data.SaveGame = value; }
    }

    public UserPreference UserPref
    {
        get
        {
            if (_data == null)
                return null;

            return _data.UserPref;
        }
        set { _data.UserPref = value; }
    }

    public MonitoredDataFilesVersion LocalFileVersions
    {
        get
        {
            if (_data == null)
                return null;

            return _data.LocalFileVersions;
        }
        set { _data.LocalFileVersions = value; }
    }

    protected override void Awake()
    {
        base.Awake();

        // Keeps this controller alive across scene loads so every scene shares the same in-memory
        // data.
        DontDestroyOnLoad(this);
    }

    private void Start()
    {
        // The path must be set before LoadLocalData reads from it. HasDiskData also depends on it.
        _persistentDataPath = Application.persistentDataPath + SAVE_PATH;

        LoadLocalData();
    }

    private void OnApplicationPause(bool pause)
    {
        // Saves when the app goes to the background, where the OS may end it without any further
        // callback.
        if (pause == true)
            SaveLocalData();
    }

    public bool HasDiskData
    {
        get { return File.Exists(_persistentDataPath); }
    }

    /// <summary>
    /// Signs the user out locally. It removes the stored MongoId key and id, discards the save
    /// game, and resets preferences. Units and worlds are kept, and the result is written to disk
    /// at once.
    /// </summary>
    public void ClearUserData()
    {
        Debug.Log("Clearing User Data");
        PlayerPrefs.DeleteKey("MongoId");
        _data.User.MongoId = null;
        _data.SaveGame = null;
        _data.UserPref = new UserPreference();
        SaveLocalData();

    }

    private void LoadLocalData()
    {
        // A non-null result from the encrypted read only decides whether to go on. The file is
        // then read again as raw text and decrypted with SolvaraAES, and that decrypted text is
        // what gets parsed.
        string data = EncryptedFileStream.Read(_persistentDataPath);
        if (data != null)
        {
            StreamReader sr = new StreamReader(new FileStream(_persistentDataPath, FileMode.Open));
            data = sr.ReadToEnd();
            sr.Close();

            data = SolvaraAES.Instance.Decrypt(data);
        }

        if (data != null)
        {
            try
            {
                JsonSerializerSettings jsonSerSetting = new JsonSerializerSettings();
                // TypeNameHandling.Auto matches the save side, so polymorphic members written with
                // type names come back as the same types.
                jsonSerSetting.TypeNameHandling = TypeNameHandling.Auto;
                _data = JsonConvert.DeserializeObject<DataStructure>(data, jsonSerSetting);
            }
            catch (System.Exception e)
            {
                // A parse failure is only logged. _data then stays null and is replaced by fresh
                // defaults below, so the player starts from empty data.
                Debug.LogError(e.Message);
            }
        }

        // Each missing section is filled so callers can use it without null checks. SaveGame is
        // deliberately left null when absent.
        if (_data == null)
            _data = new DataStructure();

        if (_data.User == null)
            _data.User = new UserData();

        if (_data.Units == null)
            _data.Units = new UnitData[0];

        if (_data.Worlds == null)
            _data.Worlds = new WorldData[0];

        if (_data.UserPref == null)
            _data.UserPref = new UserPreference();

        if (_data.LocalFileVersions == null)
            _data.LocalFileVersions = new MonitoredDataFilesVersion();

        // Set last, so components polling this flag proceed only once every default is in place.
        _isInitialised = true;
    }

    public void SaveLocalData()
    {
        if (_data == null)
            return;

        JsonSerializerSettings jsonSerSetting = new JsonSerializerSettings();
        jsonSerSetting.TypeNameHandling = TypeNameHandling.Auto;
        // Serialized as compact JSON with type names where needed, then written through
        // EncryptedFileStream.
        string datatoWrite = JsonConvert.SerializeObject(_data, Formatting.None, jsonSerSetting);

        if (Debug.isDebugBuild)
            Debug.Log("Writing user data to path: " + Application.persistentDataPath + SAVE_PATH);

        EncryptedFileStream.Write(Application.persistentDataPath + SAVE_PATH, datatoWrite);
    }

    public void SaveLocalDataAsync()
    {
        if (_data == null)
            return;

        // Serialization and the file write run on a new thread, so this call returns before the
        // file is written.
        Thread saveData = new Thread(SerialiseNSaveThread);
        saveData.Start();
    }

    private void SerialiseNSaveThread()
    {
        JsonSerializerSettings jsonSerSetting = new JsonSerializerSettings();
        jsonSerSetting.TypeNameHandling = TypeNameHandling.Auto;

        // Locks the data object while serializing and writing, so two async saves cannot write at
        // once. SaveLocalData takes no such lock.
        lock (_data)
        {
            string datatoWrite = JsonConvert.SerializeObject(_data, Formatting.None, jsonSerSetting);
            if (Debug.isDebugBuild)
                Debug.Log("Writing user data to path: " + Application.persistentDataPath + SAVE_PATH);

            EncryptedFileStream.Write(Application.persistentDataPath + SAVE_PATH, datatoWrite);
        }
    }
}
