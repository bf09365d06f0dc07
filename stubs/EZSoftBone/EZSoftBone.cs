// Stand-in for EZSoftBone, the tail's soft-bone physics: its bone trails halfway towards its
// transform each frame, and SetRestState puts it back on it.
using UnityEngine;

namespace EZhex1991.EZSoftBone
{
    public class EZSoftBone : MonoBehaviour
    {
        public Vector3 BonePosition { get; private set; }

        private void Awake() => SetRestState();

        private void LateUpdate() => BonePosition = (BonePosition + transform.position) / 2f;

        public void SetRestState() => BonePosition = transform.position;
    }
}
