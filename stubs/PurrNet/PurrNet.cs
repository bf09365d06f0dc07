// Stand-in for PurrNet, the game's networking: a networked transform and a player's id.
using UnityEngine;

namespace PurrNet
{
    public class NetworkTransform : MonoBehaviour
    {
    }

    public struct PlayerID
    {
        public PackedULong id;
    }

    public struct PackedULong
    {
        public ulong value;
    }
}
