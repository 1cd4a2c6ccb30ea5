// Stand-in for the game's character parts (namespace Character): the character controller with
// health and damage, status effects on the round clock, ragdoll, movement on a kinematic motor,
// inputs, and the model controller and puppeteer. Own code with plain behaviour, written from the
// mod's calls; StandInGame.SpawnCharacter puts the parts together.
using System.Collections.Generic;
using System.Linq;
using Animancer;
using Core;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using HeldItems;
using Items;
using KinematicCharacterController;
using Player;
using UnityEngine;
using Vehicles;

namespace Character
{
    public class CoreCharacterController : NetworkBehaviour
    {
        public enum ItemUseState { Idle, Combat, Using }

        public class DamageSource
        {
            public PlayerController Player;
            public Item Item;
            public float Damage;
            public bool IgnoreComboReduction;
        }

        public readonly SyncVar<float> Health = new SyncVar<float>(100f);
        public bool isGhost;
        [SerializeField] float vehicleSpeedMultiplier = 1f;
        [SerializeField] internal CharacterModelController characterModelController;
        public StatusEffectController statusEffectController;
        internal HeldItem heldItem;

        public bool IsAlive => Health.Value > 0f;
        public float VehicleSpeedMultiplier => vehicleSpeedMultiplier;
        public RagdollController RagdollController => GetComponentInChildren<RagdollController>(true);
        public CharacterMovementController MovementController => GetComponent<CharacterMovementController>();
        public InputController InputController => GetComponent<InputController>();
        public PlayerController Player => GetComponent<PlayerController>();
        public Camera PlayerCamera => IsOwner ? GetComponentInChildren<Camera>() : null;
        public Vector3 CameraForward => PlayerCamera != null ? PlayerCamera.transform.forward : transform.forward;

        public void DealDamage(DamageSource source)
        {
            if (!IsAlive) return;
            Health.Value = Mathf.Max(0f, Health.Value - source.Damage);
            StandInGame.Damage.Add((this, source));
        }

        public void ForceEndUsingItem()
        {
            if (heldItem != null && heldItem.UseState != ItemUseState.Idle) heldItem.SetState(ItemUseState.Idle);
        }

        public GameObject ThrowThrowable(Item item, Vector3 position, Vector3 velocity, Vector3 torque, Quaternion rotation,
            Vector3 scale, int a, int b, bool c, bool d)
        {
            var go = Instantiate(item.prefab, position, rotation);
            go.transform.localScale = scale;
            var rb = go.GetComponent<Rigidbody>();
            if (rb != null) { rb.isKinematic = false; rb.linearVelocity = velocity; }
            StandInGame.Spawn(go, Owner);
            return go;
        }
    }

    public class StatusEffectController : NetworkBehaviour
    {
        public enum StatusEffect { BeingTransported, Vehicle, UsingVehicle, VehicleSpeedModifier, Ragdoll, Squash }

        public class StatusEffectData
        {
            public int Id;
            public StatusEffect Effect;
            public NetworkBehaviour Owner;
            public Item Item;
            public float Value, StartTime, EndTime;
            public bool RemoveAfterTime, AllowRagdollOnDeath, RemoveIfRagdolled;
        }

        int _nextId;
        public readonly SyncList<StatusEffectData> StatusEffects = new SyncList<StatusEffectData>();

        public int GetNextStatusEffectId() => ++_nextId;
        public void AddStatusEffect(StatusEffectData data) => AddStatusEffect(GetNextStatusEffectId(), data);
        public void AddStatusEffect(int id, StatusEffectData data)
        {
            data.Id = id;
            if (data.StartTime == 0f) data.StartTime = RoundManager.GetRoundTime();
            StatusEffects.Add(data);
        }
        public bool HasStatusEffect(int id) => StatusEffects.Collection.Any(e => e.Id == id);
        public void RemoveStatusEffect(int id, bool silent)
        {
            foreach (var e in StatusEffects.Collection.Where(e => e.Id == id).ToList()) StatusEffects.Remove(e);
        }
        internal void RemoveWhere(System.Func<StatusEffectData, bool> match)
        {
            foreach (var e in StatusEffects.Collection.Where(match).ToList()) StatusEffects.Remove(e);
        }

        void Update()
        {
            float now = RoundManager.GetRoundTime();
            RemoveWhere(e => e.RemoveAfterTime && now >= e.EndTime);
        }
    }

    public class RagdollController : MonoBehaviour
    {
        public bool IsRagdoll { get; private set; }
        public bool IsAnyLeapState => GetComponentInParent<CharacterMovementController>().Inputs.Leap;

        public void SetRagdoll(bool ragdoll, Item item)
        {
            IsRagdoll = ragdoll;
            foreach (var j in GetComponentsInChildren<RagdollJoint>(true)) j.gameObject.SetActive(ragdoll);
            if (ragdoll) GetComponentInParent<StatusEffectController>().RemoveWhere(e => e.RemoveIfRagdolled);
        }

        public void SetRagdollVelocity(Vector3 velocity) => GetComponentInParent<CharacterMovementController>().CharacterMotor.BaseVelocity = velocity;
    }

    public class RagdollJoint : MonoBehaviour { }

    public struct CharacterInputs
    {
        public Vector2 MoveInput;
        public bool UseItem, Leap;
    }

    public class InputController : MonoBehaviour
    {
        [SerializeField] Vector2 _localMoveInput;
        internal void Set(Vector2 move) => _localMoveInput = move;
    }

    // Walks the character by its inputs and carries it by the motor's BaseVelocity, with gravity,
    // ground friction and the ground under it; a transported character rides on its vehicle.
    public class CharacterMovementController : MonoBehaviour
    {
        [SerializeField] CharacterInputs _currentInputs;
        [SerializeField] float playerAcceleration = 60f;
        [SerializeField] float walkSpeed = 5f;
        public KinematicCharacterMotor CharacterMotor;
        internal CharacterInputs Inputs { get => _currentInputs; set => _currentInputs = value; }

        public void AddVelocityImpulse(Vector3 velocity) => CharacterMotor.BaseVelocity += velocity;

        void FixedUpdate()
        {
            var c = GetComponent<CoreCharacterController>();
            if (!c.IsAlive || Transporter(c) != null) { CharacterMotor.BaseVelocity = Vector3.zero; return; }
            float dt = Time.fixedDeltaTime;
            var fx = c.statusEffectController.StatusEffects.Collection;
            bool pinned = fx.Any(e => e.Effect == StatusEffectController.StatusEffect.Ragdoll);
            float slow = fx.Where(e => e.Effect == StatusEffectController.StatusEffect.Squash).Select(e => e.Value).DefaultIfEmpty(1f).Min();
            var move = pinned || c.RagdollController.IsRagdoll ? Vector2.zero : _currentInputs.MoveInput;
            if (move.sqrMagnitude > 1f) move = move.normalized;
            var walk = (transform.right * move.x + transform.forward * move.y) * walkSpeed * slow;
            var v = CharacterMotor.BaseVelocity;
            var p = transform.position + (walk + v) * dt;
            float ground = Ground(p);
            if (p.y <= ground + 0.001f)
            {
                p.y = ground;
                v.y = Mathf.Max(0f, v.y);
                var flat = new Vector3(v.x, 0f, v.z);
                v -= Vector3.ClampMagnitude(flat, 12f * dt);
            }
            else v += Physics.gravity * dt;
            CharacterMotor.BaseVelocity = v;
            transform.position = p;
        }

        void LateUpdate()
        {
            var ride = Transporter(GetComponent<CoreCharacterController>());
            if (ride != null) transform.position = ride.transform.position;
        }

        float Ground(Vector3 p)
        {
            float best = float.NegativeInfinity;
            foreach (var h in Physics.RaycastAll(p + Vector3.up * 1f, Vector3.down, 50f, CharacterMotor.CollidableLayers, QueryTriggerInteraction.Ignore))
                if (h.collider.attachedRigidbody == null && h.collider.GetComponentInParent<CoreCharacterController>() == null) best = Mathf.Max(best, h.point.y);
            return best;
        }

        static SimpleVehicle Transporter(CoreCharacterController c)
        {
            foreach (var e in c.statusEffectController.StatusEffects.Collection)
                if (e.Effect == StatusEffectController.StatusEffect.BeingTransported && e.Owner is SimpleVehicle v && v != null) return v;
            return null;
        }
    }

    public class CharacterModelController : MonoBehaviour
    {
        [SerializeField] internal AnimancerComponent animancerComponent;
        [SerializeField] internal ControllerState _currentControllerState = new ControllerState();
        [SerializeField] internal ControllerState _lastControllerState = new ControllerState();
        public CoreCharacterController CharacterController => GetComponentInParent<CoreCharacterController>();
    }

    public class CharacterModelPuppeteer : MonoBehaviour
    {
        [SerializeField] internal Transform characterRoot;
        [SerializeField] internal CharacterModelController _modelController;
    }
}
