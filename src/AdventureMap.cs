/*
 * Drives the adventure map: it places the player marker on a chapter button or on the event,
 * co-op, arena, hall of fame or duel button, moves it there with a hopping tween and pans the
 * camera to it. The marker's node is held as a (world, chapter) pair, where world values 0 to -4
 * pick the special buttons and positive values pick a world's chapter buttons.
 * HandlePlayerMoveToNode saves that pair to user preferences, turns it into a local position, and
 * then either snaps the marker or starts AnimateMapAndUserPieceCoroutine as a Job, which calls the
 * completion callback after the tween time. Start waits for saved data and assets, wires the
 * special buttons, initialises every chapter button with its world and chapter data, and then
 * snaps the marker to the last visited node.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;


public class AdventureMap: SolvaraMonoSingleton<AdventureMap> {
    [System.Serializable]
    public class ChapterBtnsInWorld {
        public int                          WorldId;
        public AdventureMapChapterBtn[]     ChapterBtns;
    }

    [SerializeField]Transform                       _playerSpriteRootTransform;
    [SerializeField]tk2dSprite                      _playerSprite;
    [SerializeField]TrailRenderer                   _playerSpriteTrail;
    [SerializeField]AudioClip                       _playerSpriteTravelSfx;
    public tk2dUIItem                               _coOpBtn;
    public Transform                                _coOpBtnPortalSpriteTransform;
    public AdventureMapEventBtn                     _eventBtn;
    public tk2dUIItem                               _arenaBtn;
    public tk2dUIItem                               _hallOfFameBtn ;
    public tk2dUIItem                               _duelBtn;
    /// <summary>
    /// One entry per world. HandlePlayerMoveToNode and CenterOnPlayerCurrentPosition index this
    /// array by world-1, so entry n-1 has to hold world n on those paths. GetAdventureMapNode and
    /// Start match on WorldId instead.
    /// </summary>
    [SerializeField]ChapterBtnsInWorld[]            _worldsChapterBtn;

    /// <summary>
    /// The running marker animation. It is killed before a new one starts, so a new move does not
    /// run alongside an unfinished one.
    /// </summary>
    Job    _playerMovingNodeJob;
    /// <summary>
    /// Current node of the marker. The start pair (-4, -1) differs from (-4, 0), the pair the duel
    /// button passes, so a first move to the duel node is not treated as already there.
    /// </summary>
    int    _playerMarkerCurrentWorld   = -4;
    int    _playerMarkerCurrentChapter = -1;

    public AdventureMapEventBtn EventBtn {
        get {
            return _eventBtn;
        }
    }

    public Transform PlayerSpriteRootTransform {
        get {
            return _playerSpriteRootTransform;
        }
    }

    public void UpdateLeaderUnit(int unitNumber) {
        // Looks up the sprite collection for the unit and picks the sprite named by the unit
        // number, so unit 42 uses sprite "42".
        tk2dSpriteCollectionData sdd = (SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetDiscsSpriteCollectionByUnit(unitNumber));
        _playerSprite . SetSprite(sdd, "" + unitNumber);
    }

    /// <summary>
    /// Searches by WorldId and then by ChapterId, and returns the first match. It returns null when
    /// the world or the chapter is absent.
    /// </summary>
    public AdventureMapChapterBtn GetAdventureMapNode(int world, int chapter) {
        for(int i=0; i<_worldsChapterBtn.Length; ++i) {
            if(_worldsChapterBtn[i].WorldId==world) {
                for(int j=0; j<_worldsChapterBtn[i].ChapterBtns.Length; ++j) {
                    if(_worldsChapterBtn[i].ChapterBtns[j].ChapterId==chapter) {
                        return _worldsChapterBtn[i].ChapterBtns[j];
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The first chapter button listed for world 1, or null when no entry has WorldId 1. The order
    /// of that list decides which button this is.
    /// </summary>
    public AdventureMapChapterBtn TutorialChapter {
        get {
            for(int i=0; i<_worldsChapterBtn.Length; ++i) {
                if(_worldsChapterBtn[i].WorldId==1) {
                    return _worldsChapterBtn[i].ChapterBtns[0];
                }
            }
            return null;
        }
    }

    /// <summary>
    /// With immediate set, the marker snaps, the camera pans at once and onComplete runs
    /// synchronously. Otherwise onComplete runs from the coroutine after the tween time.
    /// animateCentering only affects the animated path and the already-there case.
    /// </summary>
    public void HandlePlayerMoveToNode(int world, int chapter, System.Action onComplete, bool immediate=false, bool animateCentering=false) {
        // The node is saved before the early return below, so even a repeated click records it as
        // last visited.
        SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.LastVisitedWorld=world;
        SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.LastVisitedChapter=chapter;

        // In this case onComplete is called synchronously and no marker tween runs. The camera
        // pans only when animateCentering is set.
        if(_playerMarkerCurrentWorld==world && _playerMarkerCurrentChapter==chapter) {
            // Already at selected avl pos
            if(onComplete!=null) {
                onComplete();
            }
            if(animateCentering) {
                CenterOnPlayerCurrentPosition();
            }
            return;
        }

        _playerMarkerCurrentWorld=world;
        _playerMarkerCurrentChapter=chapter;
        // Falls back to the marker's current position, so a chapter id missing from the world's
        // list leaves the marker where it is.
        Vector3 nodePos=_playerSpriteRootTransform.localPosition;
        if(world==0) {
            nodePos=_eventBtn.transform.localPosition;
        } else if(world==-1) {
            nodePos=_coOpBtn.transform.localPosition;
        } else if(world==-2) {
            nodePos=_arenaBtn.transform.localPosition;
        } else if(world==-3) {
            nodePos=_hallOfFameBtn. transform.localPosition;
        } else if(world==-4) {
         
            nodePos=_duelBtn.transform.localPosition;
        } else {
            // Positive worlds are looked up by index world-1, so world 3 reads the third entry
            // whatever its WorldId is.
            AdventureMapChapterBtn[] chapterarr=_worldsChapterBtn[world-1].ChapterBtns;
            for(int i=0; i<chapterarr.Length; ++i) {
                if(chapterarr[i].ChapterId==chapter) {
                    nodePos=chapterarr[i].transform.localPosition;
                    break;
                }
            }
        }

        // The camera target is the node itself. It is passed to the coroutine as a Vector2, which
        // drops z.
        Vector3 mapPos=nodePos;

        if(!immediate) {
            // Stops the unfinished move and its tweens on the root transform, so the new tween
            // starts from where the marker stopped.
            if(_playerMovingNodeJob!=null && !_playerMovingNodeJob.Completed) {
                _playerMovingNodeJob.Kill();
                Go.killAllTweensWithTarget(_playerSpriteRootTransform);
            }
            _playerMovingNodeJob=Job.Make(AnimateMapAndUserPieceCoroutine(mapPos, nodePos, onComplete, animateCentering, true));
        } else {
            Vector3 finalPos=nodePos;
            // Keeps the marker's own z, so only x and y come from the button and its draw depth
            // stays the same.
            finalPos.z=_playerSpriteRootTransform.localPosition.z;
            _playerSpriteRootTransform.localPosition=finalPos;

            SolvaraMonoSingleton<CameraPinchZoom>.Instance.PanTo(mapPos, true);

            if(onComplete!=null) {
                onComplete();
            }
        }
    }

    /// <summary>
    /// Resolves the stored node much as HandlePlayerMoveToNode does, then restarts the coroutine
    /// with animatePiece false and no callback. The marker is placed directly and only the camera
    /// is animated.
    /// </summary>
    public void CenterOnPlayerCurrentPosition() {
        Vector3 nodePos=_playerSpriteRootTransform.localPosition;
        if(_playerMarkerCurrentWorld==0) {
            nodePos=_eventBtn.transform.localPosition;
        } else if(_playerMarkerCurrentWorld==1) {
            // For world 1 the position comes from a chapter button only when the chapter id is
            // above 1000. Otherwise the marker's current position is used.
            if(_playerMarkerCurrentChapter>1000) {
                AdventureMapChapterBtn[] chapterarr=_worldsChapterBtn[_playerMarkerCurrentWorld-1].ChapterBtns;
                for(int i=0; i<chapterarr.Length; ++i) {
                    if(chapterarr[i].ChapterId==_playerMarkerCurrentChapter) {
                        nodePos=chapterarr[i].transform.localPosition;
                        break;
                    }
                }
            }
        } else if(_playerMarkerCurrentWorld==-1) {
            nodePos=_coOpBtn.transform.localPosition;
        } else if(_playerMarkerCurrentWorld==-2) {
            nodePos=_arenaBtn.transform.localPosition;
        } else if(_playerMarkerCurrentWorld==-3) {
            nodePos=_hallOfFameBtn.transform.localPosition;
        }else if(_playerMarkerCurrentWorld==-4) {
            nodePos=_duelBtn.transform.localPosition;
        } else {
            // Here chapter ids are looked up by id, as for world 1.
            AdventureMapChapterBtn[] chapterarr=_worldsChapterBtn[_playerMarkerCurrentWorld-1].ChapterBtns;
            for(int i=0; i<chapterarr.Length; ++i) {
                if(chapterarr[i].ChapterId==_playerMarkerCurrentChapter) {
                    nodePos=chapterarr[i].transform.localPosition;
                    break;
                }
            }
        }

        if(_playerMovingNodeJob!=null && !_playerMovingNodeJob.Completed) {
            _playerMovingNodeJob.Kill();
        }
        _playerMovingNodeJob=Job.Make(AnimateMapAndUserPieceCoroutine(nodePos, nodePos, null, true, false));
    }

    /// <summary>
    /// Tweens the marker to playerPosition with two hops over a distance-based time and optionally
    /// pans the camera to mapPosition. It then waits that time, calls onComplete, and half a second
    /// later hides the trail.
    /// </summary>
    IEnumerator AnimateMapAndUserPieceCoroutine(Vector2 mapPosition, Vector3 playerPosition, System.Action onComplete, bool animateCentering, bool animatePiece=true) {
        Vector3 finalPos=playerPosition;
        finalPos.z=_playerSpriteRootTransform.localPosition.z;
        // Duration is the distance divided by 1080, clamped to the range 0.7 to 1.1 seconds. A
        // 540-unit move gives 0.5, raised to 0.7; a 1080-unit move gives 1.0; a 2000-unit move
        // gives about 1.85, cut to 1.1.
        float duration=(playerPosition-_playerSpriteRootTransform.localPosition).magnitude/1080f;   // 1080x640 avl size
        duration=Mathf.Clamp(duration, 0.7f, 1.1f);
        if(animatePiece) {
            Vector3 initialPos=_playerSpriteRootTransform.localPosition;
            Vector3 travelVector=finalPos-initialPos;
            float travelMagnitude=travelVector.magnitude;
            Go.to(_playerSpriteRootTransform, duration, new TweenConfig().localPosition(finalPos));
            tk2dUIAudioManager.Instance.Play(_playerSpriteTravelSfx);

            // Move up and down effect
            // 1st bounce
            float upHeight=travelMagnitude/3f;
            Go.to(_playerSprite.transform, duration*0.3f, new TweenConfig().addTweenProperty(new SolvaraGoKitMoveAddTransformTweenProperty(new Vector3(0, upHeight, 0))).setEaseType(EaseType.QuadOut));
            Go.to(_playerSprite.transform, duration*0.3f, new TweenConfig().addTweenProperty(new SolvaraGoKitMoveAddTransformTweenProperty(new Vector3(0, -upHeight, 0))).setEaseType(EaseType.QuadIn).setDelay(duration*0.3f));
            upHeight*=0.5f;

            //2nd bounce
            Tween bounce2Tween=Go.to(_playerSprite.transform,
                                     duration*0.2f,
                                     new TweenConfig().addTweenProperty(new SolvaraGoKitMoveAddTransformTweenProperty(new Vector3(0, upHeight, 0)))
                                                      .setEaseType(EaseType.QuadOut)
                                                      .setDelay(duration*0.6f)
                                    );
            // Plays the travel sound again as the second hop begins, so an animated move plays it
            // twice.
            bounce2Tween.setOnStartHandler(_ => {
                tk2dUIAudioManager.Instance.Play(_playerSpriteTravelSfx);
            });


            Go.to(_playerSprite.transform, duration*0.2f, new TweenConfig().addTweenProperty(new SolvaraGoKitMoveAddTransformTweenProperty(new Vector3(0, -upHeight, 0)))
                                                          .setEaseType(EaseType.QuadIn)
                                                          .setDelay(duration*0.8f)
                 );

            _playerSpriteTrail. gameObject.SetActive(true);
        } else {
            // Without the piece animation the marker snaps, but the wait below still uses the
            // distance-based duration.
            _playerSpriteRootTransform.localPosition=finalPos;
        }

        if(animateCentering) {
            SolvaraMonoSingleton<CameraPinchZoom>.Instance.PanTo(mapPosition, false);
        }

        // The wait matches the tween duration, so onComplete runs once the marker has arrived.
        yield return new WaitForSeconds(duration);

        if(onComplete!=null) {
            onComplete();
        }

        // The trail stays on for half a second after arrival before it is hidden.
        yield return new WaitForSeconds(0.5f);
        _playerSpriteTrail.gameObject.SetActive(false);
    }

    /// <summary>
    /// Runs as a coroutine and polls once per frame until saved data is initialised and dynamic
    /// assets are loaded. The button handlers, the chapter initialisation and the leader sprite all
    /// read from those.
    /// </summary>
    IEnumerator Start() {
        while(!SolvaraMonoSingleton<PersistentDataController>.Instance.IsInitialised) {
            yield return null;
        }
        while(!SolvaraMonoSingleton<DynamicAssetsManager>.Instance.IsLoadingComplete) {
            yield return null;
        }

        // Initialise
        if(_coOpBtn) {
            _coOpBtn.OnClick+= () => {
                // Clicks are ignored while a non-stackable panel is displayed or a stackable panel
                // holds the first stack slot, so the marker does not move under an open panel.
                if(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel || StackablePanelStacks.Stacks[0]) {
                    return;
                }

                HandlePlayerMoveToNode(-1, 0, () => {
                    SolvaraMonoSingletonPanel<CoOpPanel>.Instance.SetDisplayType(CoOpPanel.DisplayType.Main);
                    SolvaraMonoSingletonPanel<CoOpPanel>.Instance.AnimateIn(0f);
                }, false, true);
            };
        }

        if(_arenaBtn) {
            _arenaBtn.OnClick+= () => {
                
                if(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel) {
                    return;
                }
                
                // Below player level 6 the arena is refused with a dialog and the marker stays
                // put. At level 6 and above the marker moves to the arena node and the arena panel
                // opens on arrival.
                if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.CalculateCurLvl() < 6) {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Arena", "You need to be level 6 before you can enter the Arena.", "OK", null, true, false);
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
                    return;
                } 
                
                SolvaraMonoSingleton<AdventureMap>.Instance.HandlePlayerMoveToNode(-2, 0, () => {
                    SolvaraMonoSingletonPanel<ArenaPanel>.Instance.AnimateIn(0f);
                }, false, true);
            };
        }

        if(_hallOfFameBtn) {
            _hallOfFameBtn. OnClick+= () => {
                if(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel || StackablePanelStacks.Stacks[0]) {
                    return;
                }

                HandlePlayerMoveToNode(-3, 0, () => {
                    SolvaraMonoSingletonPanel<ArenaHallOfFamePanel>.Instance.AnimateIn(0f);
                }, false, true);
            };
        }


        if(_duelBtn) {
            _duelBtn.OnClick += () => {
                if(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel || StackablePanelStacks.Stacks[0]) {
                    return;
                }
                
                HandlePlayerMoveToNode(-4, 0, () => {
                    SolvaraMonoSingletonPanel<LiveDuelPanel>.Instance.AnimateIn(0f);
                }, false, true);
            };
        }

        // The duel button is hidden after its click handler has been attached.
        if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.DisableDuel) {
            _duelBtn. gameObject.SetActive(false);
        }

        // Multi world changes
        for(int i=0; i<_worldsChapterBtn.Length; ++i) {
            // For each world entry, the matching WorldData is found by Id, and entries with no
            // matching world are left uninitialised. Each chapter button then gets the chapter
            // data with the same Id, or null when the world has no such chapter, and is
            // initialised with both.
            ChapterBtnsInWorld    cdiw=_worldsChapterBtn[i];

            WorldData    wd=null;
            for(int j=0; j<SolvaraMonoSingleton<PersistentDataController>.Instance.Worlds.Length; j++) {
                if(SolvaraMonoSingleton<PersistentDataController>.Instance.Worlds[j].Id==_worldsChapterBtn[i].WorldId) {
                    wd=SolvaraMonoSingleton<PersistentDataController>.Instance.Worlds[j];
                    break;
                }
            }
            if(wd!=null) {
                for(int j=0; j<cdiw.ChapterBtns.Length; ++j) {
                    ChapterData cd=null;
                    for(int k=0; k<wd.Chapters.Length; ++k) {
                        if(cdiw.ChapterBtns[j].ChapterId==wd.Chapters[k].Id) {
                            cd=wd.Chapters[k];
                            break;
                        }
                    }

                    cdiw.ChapterBtns[j].Initialise(wd, cd);
                }
            }
        }
        

        // Move player to current player pos
        HandlePlayerMoveToNode(SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.LastVisitedWorld, SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.LastVisitedChapter, null, true, true);

        // The marker sprite is set from the leader unit's number. UpdateLeaderUnit can be called
        // again later to change it.
        UpdateLeaderUnit(SolvaraMonoSingleton<PersistentDataController>.Instance.User.LeaderUnit.UnitNum);

        // The immediate move above does not turn the trail on, so this makes sure it starts
        // hidden.
        _playerSpriteTrail.gameObject.SetActive(false);
    }

    /// <summary>
    /// Runs in the editor while the object is selected. It sorts each world's chapter buttons in
    /// place by their GameObject names read as integers, so every button name has to parse as an
    /// int or int.Parse throws. The resulting order is the one TutorialChapter reads.
    /// </summary>
    void OnDrawGizmosSelected() {
        // Reorganise arrangement for easy viewing
        for(int i=0; i<_worldsChapterBtn.Length; ++i) {
            System.Array.Sort(_worldsChapterBtn[i].ChapterBtns, (AdventureMapChapterBtn x, AdventureMapChapterBtn y) => {
                return int.Parse(x.name).CompareTo(int.Parse(y.name));
            });
        }
    }
}
