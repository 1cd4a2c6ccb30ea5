/*
 * Gives light-cycle riders glowing walls and handles what happens when someone touches them. Every
 * frame, Update gives a Trail to each character that has a LightCycle status, is alive and has no
 * UsingVehicle effect, and switches its emitter on or off. It then removes trails whose character
 * or object is gone and sets the physics collision matrix and the local motors' wall bits while
 * any trail exists. Next it sweeps every living character against every other rider's wall, and on
 * the host it deals damage and runs the oil and grenade perks. A touch queues a push in _pushes,
 * which FixedUpdate applies over 0.35 s. All state is static and shared, so Shutdown must run to
 * put back the motors and the matrix and to free the materials.
 */
using System;
using System.Collections.Generic;
using Character;
using Core;
using FishNet;
using Game;
using Items;
using Player;
using UnityEngine;
using AGDKit;

namespace GentlemensVehicles
{
	/// Light-Cycle walls. Touching another rider's wall bounces you back and hurts.
	///
	/// Touches are evaluated on every client; only the server deals the damage.
	public class LightTrails : MonoBehaviour
	{
		/// <summary>
		/// One Trail per character that has ever qualified as a rider. Entries stay until Update
		/// reaps them, so a stopped rider's wall is still scanned.
		/// </summary>
		static readonly Dictionary<CoreCharacterController, Trail> _trails = new Dictionary<CoreCharacterController, Trail>();
		/// <summary>
		/// Stays -1 until SetupLayers runs, and also when the named layer does not exist. Every
		/// layer operation checks for a negative value and then does nothing.
		/// </summary>
		public static int Layer = -1;

		// While walls exist, the wall layer's collision matrix is flipped so that
		// it only collides with the world.
		static bool _layersReady = false;
		static Material _cyanBody, _cyanRim, _orangeBody, _orangeRim, _spark;
		/// <summary>
		/// Holds the saved ignore-collision row for Layer against all 32 layers. It is non-null
		/// exactly while the walls' matrix is applied, so Matrix uses it as its on/off flag.
		/// </summary>
		static bool[] _matrix;

		/// <summary>
		/// N is the push direction from the touch, Start is the fixed time the push began, and
		/// Lifted records whether the one-off upward kick was already given.
		/// </summary>
		struct Push { public Vector3 N; public float Start; public bool Lifted; }
		static readonly Dictionary<CoreCharacterController, Push> _pushes = new Dictionary<CoreCharacterController, Push>();

		// Their own motor's CollidableLayers excluded the wall while their
		// trail is up.
		static readonly Dictionary<KinematicCharacterController.KinematicCharacterMotor, bool> _native = new Dictionary<KinematicCharacterController.KinematicCharacterMotor, bool>();

		// Touch cadence, per owner x victim pair.
		static readonly Dictionary<long, float> _touched = new Dictionary<long, float>();
		/// <summary>
		/// A clock kept apart from _touched, so the host's once-a-second damage does not depend on
		/// the cue. Both are keyed by Key(owner, victim).
		/// </summary>
		static readonly Dictionary<long, float> _hit = new Dictionary<long, float>();
		/// <summary>
		/// Feet position of each character from the previous Touches pass.
		/// </summary>
		static readonly Dictionary<CoreCharacterController, Vector3> _lastPos = new Dictionary<CoreCharacterController, Vector3>();
		static Texture2D _ramp;

		void Update()
		{
			if (LightCycle.Item == null) return;								// nothing is linked
			SetupLayers();
			var chars = VehicleCore.Chars();

			for (var i = 0; i < chars.Length; i++)
			{
				var c = chars[i];
				if (c == null) continue;
				// A character counts as a rider while LightCycle reports a status for it, it is
				// alive and it has no UsingVehicle effect.
				var rider = LightCycle.Status(c) != null && Alive(c) && !Riding(c);
				Trail t;
				_trails.TryGetValue(c, out t);

				if (rider && t == null)
				{
					t = new GameObject("LightTrail " + c.name).AddComponent<Trail>();
					// Init is handed Layer, which SetupLayers has set just above.
					t.Init(c, Layer);
					_trails[c] = t;
					Kit.Log("light_cycle: trail on for " + c.name + " (owner=" + c.IsOwner + ", layer " + Layer + ")");
				}

				// Stopping the emitter is all it takes -- existing quads live out
				// their life and dissolve. Still scanned below, so a rider's own
				// remainder continues to kill people until it too dissolves.
				if (t != null) t.Emitting = rider;
			}

			// Reap trails whose rider left without the status firing (disconnect, death).
			List<CoreCharacterController> dead = null;
			// Keys are collected first and removed afterwards because a Dictionary cannot be
			// changed while it is enumerated. Unity's == null also catches destroyed objects.
			foreach (var kv in _trails)
				if (kv.Value == null || kv.Value.Finished || kv.Key == null) { (dead = dead ?? new List<CoreCharacterController>()).Add(kv.Key); }
			if (dead != null)
				foreach (var k in dead) { var t = _trails[k]; _trails.Remove(k); if (t != null) Destroy(t.gameObject); }

			// Runs after reaping, so the matrix flips back in the same frame the last trail goes.
			UpdateMotors(chars);
			Touches(chars);											// every client, for every wall
			if (IsHost()) HostPerks(chars);							// the server, for everyone
		}

		static bool IsHost()
		{
			// Any exception, for example before FishNet is running, counts as not hosting.
			try { return InstanceFinder.IsServerStarted; } catch (Exception) { return false; }
		}

		public static bool Alive(CoreCharacterController c)
		{
			try { return c != null && c.IsAlive && !c.isGhost; } catch (Exception) { return false; }
		}

		static bool Riding(CoreCharacterController c)
		{
			try
			{
				foreach (var s in c.statusEffectController.StatusEffects.Collection)
					if (s != null && s.Effect == StatusEffectController.StatusEffect.UsingVehicle) return true;
			}
			catch (Exception) {}
			return false;
		}

		// Ragdolled characters get no bounce, and their trail grants no perks.
		static bool Ragdolled(CoreCharacterController c)
		{
			try { return c.RagdollController != null && c.RagdollController.IsRagdoll; } catch (Exception) { return false; }
		}

		/// Looks up the layer the walls live on, once per session.
		static void SetupLayers()
		{
			if (_layersReady) return;
			_layersReady = true;

			// NameToLayer returns -1 for an unknown name. Since _layersReady is already set, that
			// disables all wall physics until Shutdown.
			Layer = LayerMask.NameToLayer("LoadingOverlay");
			Kit.Log("light_cycle: wall layer " + Layer);
		}

		// While any trail exists, walls touch nothing but the world. Flipping the
		// matrix costs a physics rebuild, so it changes only when the first trail
		// appears or the last one goes. Native entries are rebuilt from the saved
		// row -- assuming they are off would ungrab a layer the game turned on.
		static void Matrix(bool walls)
		{
			// Returns when the layer is unknown or the requested state is already in effect, so
			// calling this every frame costs nothing. Example: when the first trail appears, walls
			// is true and _matrix is null, so the row is saved and replaced.
			if (Layer < 0 || walls == (_matrix != null)) return;
			if (walls)
			{
				_matrix = new bool[32];
				for (var j = 0; j < 32; j++)
				{
					// The game's own setting is saved before it is overwritten, so the restore
					// puts back exactly what was there.
					_matrix[j] = Physics.GetIgnoreLayerCollision(Layer, j);
					if (j != 6) Physics.IgnoreLayerCollision(Layer, j, true);		// 6 is the world
				}
			}
			else
			{
				for (var j = 0; j < 32; j++) Physics.IgnoreLayerCollision(Layer, j, _matrix[j]);
				_matrix = null;													// back to the native matrix
			}
		}

		/// Local characters: the wall bit of their motor's collidable layers
		/// follows the state of their own trail, and is restored to its native
		/// value once no trail remains.
		static void UpdateMotors(CoreCharacterController[] chars)
		{
			if (Layer < 0) return;
			// For example, a Layer of 5 gives a bit of 32.
			var bit = 1 << Layer;
			var active = _trails.Count > 0;
			Matrix(active);

			for (var i = 0; i < chars.Length; i++)
			{
				var c = chars[i];
				if (c == null || !c.IsOwner) continue;
				var m = Motor(c);
				if (m == null) continue;

				bool native;
				// The native bit is recorded only the first time a motor is seen while trails
				// exist, before this method has changed it.
				if (!_native.TryGetValue(m, out native))
				{
					if (!active) continue;											// no trail, nothing changed
					native = (m.CollidableLayers.value & bit) != 0;
					_native[m] = native;
				}

				Trail t;
				// The wall bit is kept only when the motor had it natively and this character has
				// no solid trail of its own, so a bit that was not native is never added. Example:
				// native bit set and own trail Solid, so the bit is cleared; native bit set and no
				// trail, so the bit is restored.
				var solid = native && (!active || !_trails.TryGetValue(c, out t) || t == null || !t.Solid);
				var mask = m.CollidableLayers.value;
				var next = solid ? mask | bit : mask & ~bit;
				if (next != mask) m.CollidableLayers = next;
				if (!active) _native.Remove(m);										// entry served its purpose
			}
			// Once no trail remains, every motor has already been given back its native bit above.
			if (!active) _native.Clear();											// all folded back onto the matrix
		}

		static KinematicCharacterController.KinematicCharacterMotor Motor(CoreCharacterController c)
		{
			try { var mc = c.MovementController; return mc != null ? mc.CharacterMotor : null; }
			catch (Exception) { return null; }
		}

		static float CapsuleBottom(CoreCharacterController c, float fallback)
		{
			var m = Motor(c);
			try { if (m != null && m.Capsule != null && m.Capsule.enabled) return m.Capsule.bounds.min.y; } catch (Exception) {}
			return fallback;
		}

		static float Radius(CoreCharacterController c)
		{
			var m = Motor(c);
			try { if (m != null && m.Capsule != null) return m.Capsule.radius; } catch (Exception) {}
			return 0.35f;
		}

		static long Key(CoreCharacterController a, CoreCharacterController b)
		{
			// The owner's id fills the high 32 bits and the victim's the low 32. The uint cast
			// stops a negative victim id from sign-extending over the owner's bits. Key(a, b) and
			// Key(b, a) differ, so each direction is timed on its own.
			return ((long) a.GetInstanceID() << 32) ^ (uint) b.GetInstanceID();
		}

		/// Sphere against every wall that is not the victim's own, on every
		/// client.
		static void Touches(CoreCharacterController[] chars)
		{
			var host = IsHost();
			var now = Time.time;
			for (var i = 0; i < chars.Length; i++)
			{
				var c = chars[i];
				if (c == null || !Alive(c)) continue;

				var pos = c.transform.position;
				// Lifts the probe to the capsule bottom when the transform sits lower. Without an
				// enabled capsule it uses the transform height.
				pos.y = Mathf.Max(pos.y, CapsuleBottom(c, pos.y));					// feet

				// Last known position, so the sweep covers the path since the
				// previous frame. A jump of more than 3 m is not swept.
				Vector3 prev;
				// 9 is 3 m squared. A first sighting or a teleport shrinks the sweep to the
				// current point.
				if (!_lastPos.TryGetValue(c, out prev) || (pos - prev).sqrMagnitude > 9f) prev = pos;
				_lastPos[c] = pos;
				var r = Radius(c);

				foreach (var kv in _trails)
				{
					var t = kv.Value;
					if (t == null || kv.Key == c || kv.Key == null) continue;		// never your own wall

					Vector3 a, p;													// wall point, push toward the rider
					// Example: the default radius of 0.35 gives a touch radius of 0.45, and an
					// outer radius of 0.65 for the owner or 0.70 for remote characters.
					var radius = r + 0.1f;
					var grace = c.IsOwner ? LightCycle.TouchGap : LightCycle.HostTouchGap;
					if (!t.Touch(prev, pos, radius, radius + grace, out a, out p)) continue;

					// Cue and bounce at most once a second per wall and victim.
					var owner = kv.Key;
					var key = Key(owner, c);
					float last;
					// Example: touches at 10.0 s and 10.6 s give a single cue, and the next cue
					// can come only after 11.0 s.
					if (!_touched.TryGetValue(key, out last) || now - last > LightCycle.HitCooldown)
					{
						_touched[key] = now;

						t.Zap(a);

						// Only the owning client queues a push, since only it moves its own motor.
						// A new touch replaces any push in progress and restarts the 0.35 s
						// window.
						if (c.IsOwner && !Ragdolled(c)) _pushes[c] = new Push { N = p, Start = Time.fixedTime, Lifted = false };	// ragdolls take the hit, unbounced
					}

					// Only the host counts hits: DealDamage is synced.
					if (!host) continue;
					// The host checks its own clock even when the cue was skipped, so damage is at
					// most once a second per pair.
					if (_hit.TryGetValue(key, out last) && now - last <= LightCycle.HitCooldown) continue;
					_hit[key] = now;
					HostHurt(owner, c, a);
				}
			}
		}

		/// Owner side: for 0.35 s after a touch, the velocity along the push
		/// normal is topped up to a cap that fades to zero over that time, plus
		/// the acceleration the player's own input gets; the first tick also
		/// lifts the character.
		void FixedUpdate()
		{
			if (_pushes.Count == 0) return;
			List<CoreCharacterController> done = null;
			// Iterates over a copy of the keys because the loop writes updated Push values back
			// into the dictionary.
			foreach (var c in new List<CoreCharacterController>(_pushes.Keys))
			{
				var p = _pushes[c];
				var t = Time.fixedTime - p.Start;
				var m = c != null ? Motor(c) : null;
				if (m == null || t > LightCycle.PushTime || !Alive(c) || Ragdolled(c)) { (done = done ?? new List<CoreCharacterController>()).Add(c); continue; }

				// The normal component is topped up to the cap, never stacked on it.
				var cap = LightCycle.BouncePush * (1f - t / LightCycle.PushTime);
				var n = p.N;
				var nv = Vector3.Dot(m.BaseVelocity, n);
				float accel = 0f;
				// If reflection fails, accel stays 0 and the push still reaches the cap. Accel
				// itself is clamped to the cap below.
				try { accel = Reflect.Get<float>(c.MovementController, "playerAcceleration") * Time.fixedDeltaTime; }
				catch (Exception) {}
				var add = nv < cap ? n * (cap - nv + (accel < cap ? accel : cap)) : Vector3.zero;
				// Push is a struct, so the changed copy must be written back, or the lift would
				// repeat on every tick.
				if (!p.Lifted) { add += Vector3.up * LightCycle.BounceLift; p.Lifted = true; _pushes[c] = p; }
				if (add.sqrMagnitude > 0.0001f)
				{
					try { c.MovementController.AddVelocityImpulse(add); }
					catch (Exception e) { Kit.Warn("light_cycle: bounce failed: " + e.Message); (done = done ?? new List<CoreCharacterController>()).Add(c); }
				}
			}
			if (done != null) foreach (var c in done) _pushes.Remove(c);
		}

		/// Host: deals the wall's damage with the LightCycle item credited as the
		/// source, so the kill feed explains itself.
		static void HostHurt(CoreCharacterController rider, CoreCharacterController victim, Vector3 at)
		{
			// Health is read before and after only for the log.
			var before = victim.Health.Value;
			try
			{
				victim.DealDamage(new CoreCharacterController.DamageSource {
					Player = rider.Player, Item = LightCycle.Item, Damage = LightCycle.Damage,
					IgnoreComboReduction = true });
			}
			catch (Exception e) { Kit.Warn("light_cycle: DealDamage failed: " + e.Message); }

			Kit.Log("light_cycle: " + victim.name + " touched " + rider.name + "'s wall at " + at.ToString("0.0")
				+ " from " + victim.transform.position.ToString("0.0") + " (health " + before + " -> " + victim.Health.Value + ")");
		}

		/// Host: perks for every emitting rider, not just a local one.
		///
		/// Oil: at the perk's spawn interval while moving, each held instance
		/// drops oil droplets at the rider's position.
		///
		/// Grenades: at the perk's interval, each held instance throws the perk's
		/// grenade item upward in a random direction; the rider is not hurt by it.
		static void HostPerks(CoreCharacterController[] chars)
		{
			var now = Time.time;
			foreach (var kv in _trails)
			{
				var c = kv.Key;
				var t = kv.Value;
				if (c == null || t == null || !t.Emitting || Ragdolled(c)) continue;	// stopped riders pay nothing
				var pc = c.Player;
				if (pc == null) continue;

				var oils = FindPerk<Perks.SpawnOilWhileUsingVehicle>(pc);
				if (oils.Count > 0 && t.Speed > 0.1f && now >= t.OilAt)
				{
					// The interval comes from the first instance and is at least 0.2 s. Every
					// instance drops oil with the first instance's ranges, and only the corrupted
					// flag is read per instance.
					t.OilAt = now + Mathf.Max(0.2f, Reflect.Get<float>(oils[0], "spawnTime"));
					try
					{
						Players.Flash<Perks.SpawnOilWhileUsingVehicle>(pc);
						for (var j = 0; j < oils.Count; j++)
							FlammableManager.Instance.AddOilDroplet(
								0,
								Vector3.up,
								c.transform.position,
								Reflect.Get<Vector2>(oils[0], "dropletCountRange"),
								Reflect.Get<Vector2>(oils[0], "dropletVelocityRange"),
								Reflect.Get<Vector2>(oils[0], "dropletVerticalAngleRange"),
								oils[j].isCorrupted ? pc : null);
						// Only the first two drops of each trail are logged.
						if (t.OilDrops++ < 2) Kit.Log("light_cycle: Oil Baron x" + oils.Count + " drops oil behind " + c.name);
					}
					catch (Exception e) { Kit.Warn("light_cycle: oil failed: " + e.Message); }
				}

				var nades = FindPerk<Perks.VehiclesSpawnGrenades>(pc);
				if (nades.Count == 0) continue;

				var every = Mathf.Max(0.3f, Reflect.Get<float>(nades[0], "time"));
				if (t.NadeAt <= 0f) { t.NadeAt = now + every; continue; }	// first throw one interval in
				if (now < t.NadeAt) continue;

				t.NadeAt = now + every;
				try
				{
					Players.Flash<Perks.VehiclesSpawnGrenades>(pc);
					var item = Reflect.Get<Item>(nades[0], "grenadeItem");
					var vel = Reflect.Get<float>(nades[0], "velocity");
					var minUp = Reflect.Get<float>(nades[0], "minVerticalVelocity");
					for (var j = 0; j < nades.Count; j++)
					{
						if (item == null) break;
						var d = UnityEngine.Random.onUnitSphere;
						// Folding y onto the upper half and then raising it to minVerticalVelocity
						// keeps every throw upward. Example: velocity 8, d.y 0.1 and minUp 3 give
						// v.y = 3.
						d.y = Mathf.Abs(d.y);
						var v = d * vel;
						v.y = Mathf.Max(v.y, minUp);
						var thrown = c.ThrowThrowable(item, c.transform.position + Vector3.up * 1.5f, v,
							Vector3.right, Quaternion.identity, Vector3.one, 0, 0, false, false);
						var g = thrown != null ? thrown.GetComponent<HeldItems.Grenade>() : null;
						// Set on each thrown grenade so the throwing rider is not hurt by it.
						if (g != null) g.DontHurtUser.Value = true;
					}
					if (t.NadeDrops++ < 2)
						Kit.Log("light_cycle: Gadgets x" + nades.Count + " throws " + (item != null ? item.name : "nothing") + " from " + c.name);
				}
				catch (Exception e) { Kit.Warn("light_cycle: grenades failed: " + e.Message); }
			}
		}

		/// Every held instance of a perk; each one stacks the effect.
		static List<T> FindPerk<T>(PlayerController pc) where T : Game.Perk
		{
			var found = new List<T>();
			try
			{
				// On any exception it returns what was found so far, possibly nothing, which
				// callers treat as having no perk.
				foreach (var hp in pc.PerkInventory.Collection)
					if (hp.Perk is T) found.Add((T) hp.Perk);
			}
			catch (Exception) {}
			return found;
		}

		/// Unlit glow material, falling back to the kit's material when the URP
		/// unlit shader is missing.
		public static Material Glow(Color c, float hdr)
		{
			var sh = Shader.Find("Universal Render Pipeline/Unlit");
			// The fallback builds the kit's material with the colour times hdr as emission.
			if (sh == null) return Models.Material(c, null, 0f, 0f, c * hdr);
			var m = new Material(sh);
			m.SetColor("_BaseColor", new Color(c.r * hdr, c.g * hdr, c.b * hdr, 1f));
			m.SetFloat("_Cull", 0f);														// thin quads, seen from both sides
			return m;
		}

		// Body material for the trails: a grey ramp texture tinted with the
		// colour, unlit, and casting no shadow.
		static Material Body(Color c)
		{
			if (_ramp == null)
			{
				// A 2-by-64 linear texture without mipmaps. It is built once and shared by both
				// body materials.
				_ramp = new Texture2D(2, 64, TextureFormat.RGBA32, false, true);
				_ramp.wrapMode = TextureWrapMode.Clamp;
				_ramp.filterMode = FilterMode.Bilinear;
				for (var y = 0; y < 64; y++)
				{
					var t = y / 63f;
					// Brightness rises from 0.16 at the bottom row to 0.78 at the top along a 1.8
					// power curve. For example, row 32 gives about 0.16 + 0.62 * 0.30 ≈ 0.34.
					var v = 0.16f + 0.62f * Mathf.Pow(t, 1.8f);
					if (y == 22 || y == 42) v += 0.1f;			// two brighter bands
					var col = new Color(v, v, v, 1f);
					_ramp.SetPixel(0, y, col); _ramp.SetPixel(1, y, col);
				}
				// Passing true as the second argument frees the CPU copy after upload, so the
				// pixels cannot be edited afterwards.
				_ramp.Apply(false, true);
			}
			var sh = Shader.Find("Universal Render Pipeline/Unlit");
			Material m;
			if (sh != null)
			{
				m = new Material(sh);
				m.SetTexture("_BaseMap", _ramp);
				m.SetColor("_BaseColor", new Color(c.r * 1.9f, c.g * 1.9f, c.b * 1.9f, 1f));
				m.SetFloat("_Cull", 0f);
			}
			else m = Models.Material(c * 0.6f, null, 0f, 0f, c);
			m.SetShaderPassEnabled("ShadowCaster", false);
			return m;
		}

		public static void Materials(bool mine, out Material body, out Material rim)
		{
			// All four materials are built together on the first request, so checking _cyanBody
			// alone is enough.
			if (_cyanBody == null)
			{
				_cyanBody = Body(LightCycle.Cyan);
				_cyanRim = Glow(Color.Lerp(LightCycle.Cyan, Color.white, 0.35f), 4f);
				_orangeBody = Body(LightCycle.Orange);
				_orangeRim = Glow(Color.Lerp(LightCycle.Orange, Color.white, 0.3f), 4f);
			}
			// mine selects the cyan pair and any other value the orange pair. The same instances
			// are returned every time.
			body = mine ? _cyanBody : _orangeBody;
			rim = mine ? _cyanRim : _orangeRim;
		}

		public static Material Spark()
		{
			if (_spark == null) _spark = Glow(new Color(1f, 0.95f, 0.8f), 6f);
			return _spark;
		}

		// Destroys every trail, restores the motors and the collision matrix,
		// clears the bookkeeping and frees the materials.
		public static void Shutdown()
		{
			// Destroys the GameObject and not only the component, so each trail's objects go with
			// it.
			foreach (var t in _trails.Values) if (t != null) Destroy(t.gameObject);
			_trails.Clear();

			// Puts the native wall bit back on every motor still recorded, in case Shutdown runs
			// while trails exist.
			if (Layer >= 0)
				foreach (var kv in _native)
					if (kv.Key != null)
						kv.Key.CollidableLayers = kv.Value
							? kv.Key.CollidableLayers.value | (1 << Layer)
							: kv.Key.CollidableLayers.value & ~(1 << Layer);

			_native.Clear();
			Matrix(false);														// walls may have been up this session
			// Clearing _layersReady makes the next Update look the layer up again.
			_layersReady = false;
			_touched.Clear(); _hit.Clear(); _lastPos.Clear(); _pushes.Clear();

			// Materials and the ramp are Unity objects, so they are destroyed explicitly and then
			// set to null, so they are built again on next use.
			foreach (var m in new[] { _cyanBody, _cyanRim, _orangeBody, _orangeRim, _spark })
				if (m != null) Destroy(m);
			_spark = _orangeRim = _orangeBody = _cyanRim = _cyanBody = null;
			if (_ramp != null) Destroy(_ramp);
			_ramp = null;
		}
	}
}
