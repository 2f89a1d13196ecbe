// Stand-in for the game's AllGameManagers: the one object that holds every manager; the host sets the fields.
using ShinyShoe;
using UnityEngine;

public class AllGameManagers : MonoBehaviour, ICoreGameManagers, ISystemManagers
{
    public static AllGameManagers Instance { get; set; }

    public SaveManager saveManager;
    public GameStateManager gameStateManager;
    public ScreenManager screenManager;
    public CombatManager combatManager;
    public HeroManager heroManager;
    public MonsterManager monsterManager;
    public RoomManager roomManager;
    public StatusEffectManager statusEffectManager;
    public CardManager cardManager;
    public CardStatistics cardStatistics;
    public RelicManager relicManager;
    public InputManager inputManager;
    public SoundManager soundManager;
    public TimeScaleManager timeScaleManager;
    public CameraControls gameCamera;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public SaveManager GetSaveManager() => saveManager;

    public AllGameData GetAllGameData() => saveManager?.GetAllGameData();

    public GameStateManager GetGameStateManager() => gameStateManager;

    public ScreenManager GetScreenManager() => screenManager;

    public CombatManager GetCombatManager() => combatManager;

    public HeroManager GetHeroManager() => heroManager;

    public MonsterManager GetMonsterManager() => monsterManager;

    public RoomManager GetRoomManager() => roomManager;

    public StatusEffectManager GetStatusEffectManager() => statusEffectManager;

    public CardManager GetCardManager() => cardManager;

    public CardStatistics GetCardStatistics() => cardStatistics;

    public RelicManager GetRelicManager() => relicManager;

    public InputManager GetInputManager() => inputManager;

    public SoundManager GetSoundManager() => soundManager;

    public TimeScaleManager GetTimeScaleManager() => timeScaleManager;

    public CameraControls GetGameCamera() => gameCamera;

    public ICoreGameManagers GetCoreManagers() => this;

    public ICoreGameManagers GetGameRunManagers() => this;
}
