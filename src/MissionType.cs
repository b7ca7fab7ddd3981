/// <summary>
/// Mission kinds. Chapter missions are numbered 3000 to 3999 and stage missions 4000 to 4999, which
/// is how the client tells what a mission's MissionParams name.
/// </summary>
public enum MissionType
{
    Subscription = 1000,

    KillCreepsChapter = 3000,
    WinChapter,
    KillBossChapter,
    KillEnemiesChapter,
    CaptureCreepsChapter,
    CaptureBossChapter,
    CaptureUnitsChapter,

    KillCreepsStage = 4000,
    WinStage,
    KillBossStage,
    KillEnemiesStage,
    CaptureCreepsStage,
    CaptureBossStage,
    CaptureUnitsStage
}
