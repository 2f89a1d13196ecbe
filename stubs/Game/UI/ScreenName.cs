// Stand-in for the game's ScreenName: the names of the screens the screen manager shows.
public enum ScreenName
{
    MainMenu,
    Map,
    DivineMap,
    Deck,
    RelicDraft,
    Merchant,
    ItemCamp,
    EquipmentReward,
    Battle,
    Defeat,
    ChapterSetup,
    SetupAdventure,
    LibraryRunSummaryScreen,
    RunSummaryScreen,
    RiftStation
}
