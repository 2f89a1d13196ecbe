// Stand-in for the game's EnemyLogbookSortData: the ordered enemy entries of the logbook.
using System.Collections.Generic;
using UnityEngine;

public class EnemyLogbookSortData : ScriptableObject
{
    public class LogbookEnemyEntry
    {
        public CharacterData CharacterData;
        public float Scale = 1f;
        public Vector2 Offset;
    }

    public List<LogbookEnemyEntry> enemyCharacterDatas = new List<LogbookEnemyEntry>();

    public IReadOnlyList<LogbookEnemyEntry> EnemyCharacterDatas => enemyCharacterDatas;
}
