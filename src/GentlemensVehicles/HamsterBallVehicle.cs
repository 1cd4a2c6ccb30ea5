/*
 * Drives the rideable hamster ball. Each frame, Drive turns rider input into rolling velocity and
 * facing, and Animate spins a separate shell model by the distance rolled while tuning the rolling
 * sound. On the host, HostHits and OnClash smash breakables and knock characters aside. Bumps
 * dealt and hard rams taken from lighter vehicles share one count; the third of either ends the
 * ride, after which OnPop hides the shell and hands its rotation and velocity to ShellBurst. Live
 * holds every ball from OnSpawned until OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AGDKit;
using Character;
using Player;

namespace GentlemensVehicles
{
    public class HamsterBallVehicle : RiddenVehicle
    {
        public static readonly List<HamsterBallVehicle> Live = new List<HamsterBallVehicle>();
        Transform _shell;
        FMOD.Channel _rumble;
        Quaternion _shellRot = Quaternion.identity;
        /// <summary>
        /// Shared by bumps dealt and cracks taken; three in total end the ball.
        /// </summary>
        int _bumps;
        /// <summary>
        /// Time of the last smash sweep, which limits VehicleBreak calls to one per 0.02 s.
        /// </summary>
        float _smashT;
        public override VehicleSpec Spec { get { return HamsterBall.Spec; } }
        protected override bool ExitDisabled { get { return HamsterBall.DisableExit; } }
        public int Bumps { get { return _bumps; } }

        protected override void OnSpawned()
        {
            Live.Add(this);
            GameObject shell = HamsterBall.BuildModel(HamsterBall.R);
            _shell = shell.transform;
            _shell.SetParent(transform, false);
            // Raised by the same R passed as the model size, which Animate also uses as the
            // rolling radius.
            _shell.localPosition = new Vector3(0f, HamsterBall.R, 0f);
            _shellRot = _shell.rotation;
            Sfx.Play("sounds/hamsterball_pop.wav", transform.position + Vector3.up * HamsterBall.R, 0.8f, 1.25f);
            // The loop starts silent; Animate raises its volume with speed.
            _rumble = Sfx.PlayLoop("sounds/hamsterball_roll.wav", transform.position, 0f, 4f, 40f);
        }

        protected override void OnDestroy()
        {
            Live.Remove(this);
            base.OnDestroy();
        }

        protected override void OnPop()
        {
            try { if (Sfx.IsPlaying(_rumble)) _rumble.stop(); } catch (Exception) { }
            if (_shell == null) return;
            Sfx.Play("sounds/hamsterball_pop.wav", _shell.position, 1f, 1f);
            // The burst starts from the accumulated rolling rotation, so the cracked shell matches
            // the one on screen.
            ShellBurst.Spawn(_shell.position, _shellRot, _vel);
            _shell.gameObject.SetActive(false);
        }

        protected override void Drive(float dt)
        {
            Vector2 move = ReadMove();
            Vector3 fwd = LookForward();
            // Right is flat forward turned 90° clockwise: forward (0,0,1) gives (1,0,0).
            Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);
            Vector3 want = fwd * move.y + right * move.x;
            // The cast starts 1.25 above the origin with radius 1.035 and travels 0.35, so it
            // finds ground up to about 0.135 below the origin. In the air, input acts at 35%
            // strength.
            bool grounded = Physics.SphereCast(transform.position + Vector3.up * 1.25f,
                1.035f, Vector3.down, out RaycastHit hit,
                0.35f, -1, QueryTriggerInteraction.Ignore);
            Vector3 cur = _rb.linearVelocity; cur.y = 0f;
            float spd = cur.magnitude;
            float grip = grounded ? 1f : HamsterBall.AirControl;
            // Speed above 13, for example after a collision, is not cut at once. On the ground the
            // ceiling sheds 60% of the excess per second, so 18 m/s at dt 0.02 allows 18 − 5 × 0.6
            // × 0.02 = 17.94. In the air, the current speed is kept.
            float ceiling = Mathf.Max(HamsterBall.MaxSpeed, spd);
            if (grounded && spd > HamsterBall.MaxSpeed) ceiling = spd - (spd - HamsterBall.MaxSpeed) * HamsterBall.OverBleed * dt;
            if (want.sqrMagnitude > 0.01f)
            {
                // Steering against the current motion accelerates 1.6 times harder, 41.6 instead
                // of 26 m/s². At rest, cur.normalized is zero and the dot is 0, so there is no
                // extra push.
                float boost = Vector3.Dot(cur.normalized, want.normalized) < 0f ? 1.6f : 1f;
                cur += want * HamsterBall.Accel * boost * grip * dt;
            }
            else if (grounded && !Clashing)
            {
                // Coasting on the ground slows the ball by 2.5 × speed per second, at most 3 m/s².
                // This is skipped while Clashing.
                cur -= cur.normalized * Mathf.Min(spd * HamsterBall.Brake, HamsterBall.CoastMax) * dt;
            }
            ceiling = Mathf.Min(ceiling, HamsterBall.TopSpeed);
            if (cur.magnitude > ceiling) cur = cur.normalized * ceiling;
            // Only horizontal velocity is replaced; vertical velocity is kept, apart from the
            // MaxRise clamp below.
            _rb.linearVelocity = new Vector3(cur.x, _rb.linearVelocity.y, cur.z);
            if (_rb.linearVelocity.y > Spec.MaxRise)
                _rb.linearVelocity = new Vector3(_rb.linearVelocity.x, Spec.MaxRise, _rb.linearVelocity.z);
            // Facing follows travel above 1 m/s, otherwise the input, otherwise the current
            // forward, turning at most 540° per second.
            Vector3 face = cur.magnitude > 1f ? cur : (want.sqrMagnitude > 0.01f ? want : transform.forward);
            if (face.sqrMagnitude > 0.0001f)
                _rb.MoveRotation(Quaternion.RotateTowards(_rb.rotation,
                    Quaternion.LookRotation(face.normalized, Vector3.up), 540f * dt));
        }

        // Smashes breakables ahead and bumps characters within reach; every bump wears the shell.
        protected override void HostHits(float speed)
        {
            if (Time.time - _smashT >= 0.02f)
            {
                _smashT = Time.time;
                Vector3 f = new Vector3(_vel.x, 0f, _vel.z).normalized;
                // The smash sphere, radius 1.3, sits ahead of the centre by 0.2 + 0.1 × speed and
                // pushes debris forward and slightly up with 8 + speed.
                VehicleBreak.Sphere(Centre + f * (0.2f + speed * HamsterBall.BreakLead), 1.3f,
                    (f + Vector3.up * 0.3f).normalized * (HamsterBall.BreakForce + speed), "hamster_ball");
            }
            // Below 4.5 m/s breakables are still smashed, but nobody is bumped.
            if (speed < HamsterBall.BumpMinSpeed) return;
            Vector3 centre = Centre;
            foreach (CoreCharacterController c in VehicleCore.Chars())
            {
                if (!CanHit(c, HamsterBall.BumpCooldown)) continue;
                Vector3 at = c.transform.position + Vector3.up * 0.9f;
                // 2.89 is 1.7 squared: a character is hit when the point 0.9 above its position
                // lies within 1.7 of the centre.
                if ((at - centre).sqrMagnitude > 2.89f) continue;
                MarkHit(c);
                Bump(c, speed, at - centre);
                // The count rises after Bump, which is why Bump logs _bumps + 1. The third bump
                // ends the ball and stops the loop.
                if (++_bumps >= HamsterBall.MaxBumps) { End("shell cracked"); return; }
            }
        }

        // Against a vehicle at least three times heavier the ball bumps its rider, unless it is
        // being crushed or rammed or is too slow; a lighter vehicle ramming it hard cracks the shell.
        protected override void OnClash(RiddenVehicle other, float mine, float theirs, bool rammed)
        {
            if (other.Spec.Mass >= HamsterBall.HeavyRatio * Spec.Mass)
            {
                if (other.Crushes(Centre) || rammed || mine < HamsterBall.BumpMinSpeed) return;
                CoreCharacterController c = other.Rider;
                if (!CanHit(c, HamsterBall.BumpCooldown)) return;
                MarkHit(c);
                Bump(c, mine, c.transform.position + Vector3.up * 0.9f - Centre);
                if (++_bumps >= HamsterBall.MaxBumps) End("shell cracked");
            }
            else if (rammed && theirs >= 4.5f) Crack("clash");
        }

        void Crack(string why)
        {
            // Once the ball is ending, further cracks are ignored, so the count and log stop.
            if (_ending) return;
            _bumps++;
            Kit.Log("hamster_ball: " + this.Who() + " shell cracked by a " + why + " (" + _bumps + "/" + HamsterBall.MaxBumps + ")");
            if (_bumps >= HamsterBall.MaxBumps) End("shell cracked");
        }

        // Throws the character mostly along the ball's travel and a little away from its centre,
        // higher the faster the hit.
        void Bump(CoreCharacterController c, float speed, Vector3 offset)
        {
            // v runs from 0 at 4.5 m/s to 1 at 13 m/s and only sets the lift.
            float v = Mathf.InverseLerp(HamsterBall.BumpMinSpeed, HamsterBall.MaxSpeed, speed);
            float damage = BumpDamage(speed);
            Vector3 h = new Vector3(_vel.x, 0f, _vel.z).normalized;
            Vector3 dir = (h * 0.75f + new Vector3(offset.x, 0f, offset.z).normalized * 0.25f).normalized;
            // At 13 m/s the push is 14.3 along dir plus 8 up; at 4.5 m/s it is 4.95 plus 4 up.
            Vector3 push = dir * speed * HamsterBall.BumpKnock + Vector3.up * (4f + 4f * v);
            PlayerController p = null;
            // The rider's player is passed when it can be read; otherwise it stays null.
            try { p = _rider.Player; } catch (Exception) { }
            VehicleFx.Hurt(this, c, p, HamsterBall.Item, damage, push, "hamster_ball");
            Kit.Log("hamster_ball: bump " + c.name + " at " + speed.ToString("0.0") + " m/s, " + damage + " dmg (" + (_bumps + 1) + "/" + HamsterBall.MaxBumps + ")");
        }

        // Nothing up to 7 m/s, rising steeply to 20 at 18 m/s.
        public static float BumpDamage(float speed)
        {
            // At 12.5 m/s k is 0.5, and 20 × 0.5^2.5 ≈ 3.54 rounds to 4 damage.
            float k = Mathf.InverseLerp(HamsterBall.DamageFrom, HamsterBall.DamageFull, speed);
            return Mathf.Round(HamsterBall.DamageMax * Mathf.Pow(k, HamsterBall.DamagePow));
        }

        protected override void Animate(float speed)
        {
            if (_shell == null) return;
            Vector3 flat = new Vector3(_vel.x, 0f, _vel.z);
            if (speed > 0.05f)
            {
                Vector3 axis = Vector3.Cross(Vector3.up, flat / speed);
                // Rolling without slipping: the distance this frame divided by the 1.15 radius
                // gives the angle in radians, converted to degrees, about the horizontal axis
                // perpendicular to travel.
                float step = speed * Time.deltaTime / HamsterBall.R * Mathf.Rad2Deg;
                // Pre-multiplying applies the turn in world space, so it stays about the travel
                // axis whatever the shell's current orientation.
                _shellRot = Quaternion.AngleAxis(step, axis) * _shellRot;
            }
            // Setting world rotation every frame keeps the shell's spin independent of the
            // vehicle's steering.
            _shell.rotation = _shellRot;
            try
            {
                if (Sfx.IsPlaying(_rumble))
                {
                    Sfx.SetPosition(_rumble, transform.position);
                    // Volume reaches 0.9 and pitch 1.3 at 13 m/s; above that both stay put.
                    _rumble.setVolume(Mathf.Clamp01(speed / 13f) * 0.9f);
                    _rumble.setPitch(0.8f + 0.5f * Mathf.Clamp01(speed / 13f));
                }
            }
            catch (Exception) { }
        }

        protected override void OnHitWorld(Collision col)
        {
            // Only impacts above 5 m/s make a sound, at full volume from 15 m/s.
            if (col.relativeVelocity.magnitude > 5f)
                Sfx.Play("sounds/hamsterball_bonk.wav", col.GetContact(0).point,
                    Mathf.Clamp01(col.relativeVelocity.magnitude / 15f), UnityEngine.Random.Range(0.9f, 1.1f));
        }
    }
}
