// Stand-in for the game's CharacterUIMeshSpine: a character's skeletal mesh with its renderer.
using UnityEngine;

public class CharacterUIMeshSpine : CharacterUIMeshBase
{
    public MeshRenderer meshRenderer;
    public Mesh mesh;

    public MeshRenderer MeshRenderer => meshRenderer != null ? meshRenderer : GetComponentInChildren<MeshRenderer>(true);

    public Mesh Mesh => mesh;

    public MeshRenderer GetMeshRenderer(CharacterUI.Anim anim)
    {
        return MeshRenderer;
    }
}
