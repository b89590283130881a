// Plain stand-in for the game's player controller: only the player model that SolneTix reads.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    // The player's own body; its bones are the player's rig ("foot.L", "toe.L", ...).
    public SkinnedMeshRenderer thisPlayerModel;
}
