using UnityEngine;

namespace TrollBuildingMod;

// Marks a piece placed on a troll. The navigator never treats a tagged
// collider as an obstacle, nor chops it.
public class TrollPieceTag : MonoBehaviour {
}
