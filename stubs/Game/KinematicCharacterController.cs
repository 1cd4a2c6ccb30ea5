// Stand-in for Kinematic Character Controller's motor: its data only. The game's movement controller
// (the stand-in game) moves the character by it.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public LayerMask CollidableLayers;
        public Vector3 BaseVelocity;
    }
}
