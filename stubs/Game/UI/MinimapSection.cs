// Stand-in for the game's MinimapSection: one row of the minimap with its labels, tracks, node markers and anchors.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MinimapSection : MonoBehaviour
{
    public MinimapBattleNode battleNode;
    public TextMeshProUGUI sectionNameLabel;
    public TextMeshProUGUI sectionNumberLabel;
    public GameObject splitTrack;
    public GameObject singleTrack;
    public GameObject finalTrack;
    public LayoutGroup leftNodeLayout;
    public LayoutGroup rightNodeLayout;
    public List<MinimapNodeMarker> leftNodeMarkers = new List<MinimapNodeMarker>();
    public List<MinimapNodeMarker> rightNodeMarkers = new List<MinimapNodeMarker>();
    public MinimapNodeMarker centerNode;
    public MinimapNodeMarker pactNode;
    public Transform battleAnchor;
    public Transform centerAnchor;
    public Transform leftAnchor;
    public Transform rightAnchor;
    public GameObject bottomBorder;
    public MapDisplayData.SectionDisplayData sectionDisplayData;
    public SaveManager saveManager;
    public int index;
    public int chosenBranch = -1;

    public void Set(MapDisplayData.SectionDisplayData sectionDisplayData, SaveManager saveManager, int index)
    {
        this.sectionDisplayData = sectionDisplayData;
        this.saveManager = saveManager;
        this.index = index;
        TextMeshProHelper.SetTextSafe(sectionNameLabel, sectionDisplayData?.sectionNameKey);
        TextMeshProHelper.SetTextSafe(sectionNumberLabel, (index + 1).ToString());
        bool split = sectionDisplayData != null && !string.IsNullOrEmpty(sectionDisplayData.leftNodeSlotOrder) && !string.IsNullOrEmpty(sectionDisplayData.rightNodeSlotOrder);
        if (splitTrack != null)
        {
            splitTrack.SetActive(split);
        }
        if (singleTrack != null)
        {
            singleTrack.SetActive(!split);
        }
        if (finalTrack != null)
        {
            finalTrack.SetActive(false);
        }
    }

    public void AddPlayerMarker(Transform marker, int branch, bool atBattle)
    {
        if (marker == null)
        {
            return;
        }
        bool split = splitTrack != null && splitTrack.activeSelf;
        Transform anchor = atBattle ? battleAnchor : !split ? centerAnchor : branch == 0 ? leftAnchor : rightAnchor;
        if (anchor == null)
        {
            return;
        }
        marker.SetParent(anchor, false);
        marker.localPosition = Vector3.zero;
        marker.gameObject.SetActive(true);
    }

    public void SetChosenBranch(int branch)
    {
        chosenBranch = branch;
    }
}
