// Stand-in for the game's SoulDraftRewardData: a reward offering a draft of souls.
public class SoulDraftRewardData : GrantableRewardData
{
}
