// Stand-in for the game's BattleIntroEnemy: one enemy shown in the battle intro, instantiating its character display.
using UnityEngine;

public class BattleIntroEnemy : MonoBehaviour
{
    public GameObject characterUIPrefab;
    public GameObject instantiatedGameObject;
    public CharacterData characterData;

    public void Set(CharacterData characterData)
    {
        this.characterData = characterData;
        if (instantiatedGameObject != null)
        {
            Destroy(instantiatedGameObject);
            instantiatedGameObject = null;
        }
        if (characterData != null && characterUIPrefab != null)
        {
            instantiatedGameObject = Instantiate(characterUIPrefab, transform);
        }
    }
}
