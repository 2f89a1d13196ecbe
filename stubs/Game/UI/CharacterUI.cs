// Stand-in for the game's CharacterUI: a character's display with its mesh and VFX anchors.
using System.Collections.Generic;
using UnityEngine;

public class CharacterUI : MonoBehaviour
{
    public enum Anim
    {
        NORMAL
    }

    public enum EffectVfxReason
    {
        StatusEffect
    }

    public CharacterUIMeshBase _characterMesh;
    public Transform vfxTopAnchor;
    public Transform vfxBottomAnchor;
    public CharacterState characterState;
    public List<VfxAtLoc> shownEffectVfx = new List<VfxAtLoc>();
    public bool triggersDirty;

    private void Awake()
    {
        Transform anchors = transform.Find("VfxAnchors");
        if (anchors == null)
        {
            anchors = new GameObject("VfxAnchors").transform;
            anchors.SetParent(transform, false);
        }
        vfxTopAnchor = FindOrCreate(anchors, "VfxTopAnchor");
        vfxBottomAnchor = FindOrCreate(anchors, "VfxBottomAnchor");
    }

    private static Transform FindOrCreate(Transform parent, string name)
    {
        Transform child = parent.Find(name);
        if (child == null)
        {
            child = new GameObject(name).transform;
            child.SetParent(parent, false);
        }
        return child;
    }

    public void Setup(CharacterState characterState)
    {
        this.characterState = characterState;
        if (_characterMesh == null)
        {
            _characterMesh = GetComponentInChildren<CharacterUIMeshBase>(true);
        }
    }

    public void SetTriggersDirty()
    {
        triggersDirty = true;
    }

    public void ShowEffectVFX(CharacterState characterState, VfxAtLoc vfx, float delay, EffectVfxReason reason)
    {
        if (vfx != null)
        {
            shownEffectVfx.Add(vfx);
        }
    }
}
