/*
 * Shows a news page in an in-game web view, framed by a tk2d header with back and close buttons.
 * On startup it waits for saved data, then opens the page at most once per day when the ShowNews
 * flag is set and the player is above level 4. Show can also be called directly. It sizes the
 * header on first use, builds a fresh UniWebView whose query string carries the user, build,
 * platform, language and region, and animates a loading label until the page reports success. The
 * close button records the view time that the daily check reads.
 */
using System.Collections;
using UnityEngine;

public class SolvaraWebViewService : SolvaraMonoSingleton<SolvaraWebViewService>
{
    /// <summary>
    /// Static request flag read once by Start and then cleared, whether or not the news opened.
    /// </summary>
    public static bool ShowNews;

    [SerializeField]
    private GameObject _headerRootGO;
    [SerializeField]
    private tk2dCameraAnchor _cameraAnchor;
    [SerializeField]
    private tk2dUIItem _backBtn;
    [SerializeField]
    private tk2dUIItem _closeBtn;
    [SerializeField]
    private tk2dTextMesh _loadingTextMesh;
    [SerializeField]
    private tk2dSlicedSprite _frame;
    [SerializeField]
    private tk2dSlicedSprite _bg;
    [SerializeField]
    private tk2dSlicedSprite _bevel;
    [SerializeField]
    private tk2dSprite _overlay;

    /// <summary>
    /// _isShowing becomes true only after a successful load, and that ends the loading-dots loop.
    /// </summary>
    private bool _isInitialised;
    private bool _isShowing;
    private UniWebView _webView;

    public bool IsShowing
    {
        get
        {
            // Follows the header object rather than _isShowing, so it is true from Show until
            // close, even while the page is still loading.
            return _headerRootGO.activeSelf;
        }
    }

    protected override void Awake()
    {
        base.Awake();

        // Header stays hidden until Show.
        _headerRootGO.SetActive(false);
    }

    private IEnumerator Start()
    {
        // Polls once per frame because User and UserPref are read below and are only filled in by
        // the data loader.
        while (!SolvaraMonoSingleton<PersistentDataController>.Instance.IsInitialised)
            yield return null;

        // Dividing seconds by 24 and then by 3600, with integer division, gives a day number, so
        // the page opens only when the last view and the server time fall on different days.
        // Example: 100000 gives 1 and 180000 gives 2, so it shows; 90000 and 170000 both give 1,
        // so it does not.
        if (ShowNews && Application.platform != RuntimePlatform.WindowsEditor &&
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.CalculateCurLvl() > 4 &&
            SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.NewsPanelLastViewTimestamp / 24 / 3600 != SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime / 24 / 3600)
        {
            // Waits half a second before opening the view.
            yield return new WaitForSeconds(0.5f);
            Show();
        }

        ShowNews = false;
    }

    public void Show()
    {
        // One-time setup that hooks the buttons and stretches the header sprites to the current
        // screen height. Later calls skip it, so handlers are never added twice.
        if (!_isInitialised)
        {
            _isInitialised = true;

            _closeBtn.OnClick += HandleCloseBtnOnClick;

            Vector2 dimension = _bg.dimensions;
            dimension.y = tk2dCamera.Instance.ScreenExtents.height - 26;
            _bg.dimensions = dimension;

            dimension = _frame.dimensions;
            dimension.y = tk2dCamera.Instance.ScreenExtents.height + 12;
            _frame.dimensions = dimension;

            dimension = _bevel.dimensions;
            dimension.y = tk2dCamera.Instance.ScreenExtents.height - 225;
            _bevel.dimensions = dimension;

            // Moves the overlay vertically relative to the lower extent of the resized background.
            _overlay.transform.position = new Vector3(_overlay.transform.position.x,
                _bg.transform.position.y - _bg.dimensions.y + _overlay.GetBounds().max.y, _overlay.transform.position.z);

            _backBtn.OnClick += HandleBackBtnOnClick;
        }

        _headerRootGO.SetActive(true);

        // Reset so the loading dots run again for this load.
        _isShowing = false;

        // Re-anchors the header to the UI camera that renders this object before the view opens.
        _cameraAnchor.AnchorCamera = tk2dUIManager.Instance.GetUICameraForControl(gameObject);
        _cameraAnchor.ForceUpdateTransform();

        // Each Show creates a new UniWebView component, which is destroyed on close. The view is
        // not shown on load; OnLoadComplete shows it.
        _webView = gameObject.AddComponent<UniWebView>();
        _webView.OnLoadComplete += OnLoadComplete;
        _webView.OnWebViewShouldClose += OnWebViewShouldClose;
        _webView.autoShowWhenLoadComplete = false;
        _webView.loadOnStart = false;
        _webView.backButtonEnable = false;
        _webView.CleanCache();
        _webView.SetShowSpinnerWhenLoading(false);

        // The query string passes the user id, build, platform name, language as its enum number,
        // and region.
        string parameter = "?uid=" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId + "&build=" + GameGlobals.Build
            + "&os=" + Application.platform + "&lan=" + (int)SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage
            + "&region=" + GameGlobals.Region;


        _webView.url = GameGlobals.WebServerAddrHttp + "/news/index.php" + parameter;

        // Extra width per side when the screen is wider than a 0.677 width-to-height frame,
        // otherwise 0. It is added to the side margins so the page stays within that frame.
        // Example at 1440x1920: (1440 - 1299.84) / 2 = 70.08.
        float MaxWidthOfScreen = Mathf.Max(0f, (UniWebViewHelper.screenWidth - UniWebViewHelper.screenHeight * 0.677f) / 2f);
        // Margins scale from a 1080x1920 layout. When height over width is under 1.7, the top
        // margin uses 1620 as its base instead. Example at 1440x1920 (ratio 1.33): top =
        // 1920*185/1620 = 219, bottom = 56, sides = 60 + 70.08 = 130.
        int marginTop = (int)(UniWebViewHelper.screenHeight * 185f / 1920f);

        if (((float)UniWebViewHelper.screenHeight / UniWebViewHelper.screenWidth) < 1.7f)
            marginTop = (int)(UniWebViewHelper.screenHeight * 185f / 1620f);
        int marginBottom = (int)(UniWebViewHelper.screenHeight * 56f / 1920f); //top margin is larger, need to cater for that.
        int marginLeft = (int)(UniWebViewHelper.screenWidth * 45f / 1080f + MaxWidthOfScreen);
        int marginRight = (int)(UniWebViewHelper.screenWidth * 45f / 1080f + MaxWidthOfScreen);

        _webView.insets = new UniWebViewEdgeInsets(marginTop, marginLeft, marginBottom, marginRight);
        _webView.SetUseWideViewPort(false); //View inside the padding
        _webView.Load();

        StartCoroutine(AnimateLoadingTextWithDots());
    }

    private void HandleBackBtnOnClick()
    {
        _webView.GoBack();
    }

    /// <summary>
    /// Shared close path for the button and for failed loads. It destroys the view and stores the
    /// server time as the last news view, which the daily check in Start compares against.
    /// </summary>
    private void HandleCloseBtnOnClick()
    {
        _isShowing = false;

        if (_webView == null)
            return;

        _webView.Hide();
        // Destroy takes effect at the end of the frame, so the reference still works for the
        // unsubscribes that follow.
        Destroy(_webView);
        _webView.OnWebViewShouldClose -= OnWebViewShouldClose;
        _webView.OnLoadComplete -= OnLoadComplete;
        _webView = null;
        SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.NewsPanelLastViewTimestamp = SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;
        // Turns Android immersive mode back on after the web view closes.
        EtceteraAndroid.enableImmersiveMode(true);
        _headerRootGO.SetActive(false);
    }

    private void OnLoadComplete(UniWebView webView, bool success, string errorMessage)
    {
        // Unsubscribes itself, so only the first load completion of this view shows it or closes
        // it.
        _webView.OnLoadComplete -= OnLoadComplete;
        if (success)
        {
            _isShowing = true;
            webView.Show();
            webView.SetShowSpinnerWhenLoading(true);
        }
        else
        {
            // A failed load goes through the close path, which also records the view time.
            HandleCloseBtnOnClick();
            _webView = null;
        }
    }

    private bool OnWebViewShouldClose(UniWebView webView)
    {
        // Handles close requests only from the current view. Unlike the close button, this path
        // neither records the view time nor re-enables immersive mode.
        if (webView == _webView)
        {
            _webView.Hide();
            Destroy(_webView);
            _webView.OnLoadComplete -= OnLoadComplete;
            _webView.OnWebViewShouldClose -= OnWebViewShouldClose;
            _webView = null;

            _headerRootGO.SetActive(false);

            return true;
        }
        return false;
    }

    private IEnumerator AnimateLoadingTextWithDots()
    {
        _loadingTextMesh.gameObject.SetActive(true);

        // state cycles 0 to 3, adding one dot per step; 0 falls through to the default label.
        int state = 0;
        while (!_isShowing)
        {
            // Dots advance every 0.37 seconds until a successful load sets _isShowing.
            yield return new WaitForSeconds(0.37f);

            // If the label has been destroyed, the coroutine ends without touching it again.
            if (_loadingTextMesh != null)
            {
                switch (state)
                {
                    default:
                        _loadingTextMesh.text = "Loading";
                        break;

                    case 1:
                        _loadingTextMesh.text = "Loading.";
                        break;

                    case 2:
                        _loadingTextMesh.text = "Loading..";
                        break;

                    case 3:
                        _loadingTextMesh.text = "Loading...";
                        break;
                }

                _loadingTextMesh.Commit();
                state = (state + 1) % 4;
            }
            else
                yield break;
        }

        // Hides the label once the page is showing.
        _loadingTextMesh.gameObject.SetActive(false);
    }
}
