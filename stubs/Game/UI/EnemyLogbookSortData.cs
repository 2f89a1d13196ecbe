// Stand-in for the game's EnemyLogbookSortData: only what the plugin calls, reads by name or patches.
public class EnemyLogbookSortData
{
    public class LogbookEnemyEntry { }
}
