/*
 * Lets the local player jump again while airborne, up to the count in
 * RewardState.Current.DoubleJump, by running TryJump in a prefix on Character.Jump. When TryJump
 * returns true the prefix skips the vanilla jump, even if no jump actually happens. The counter
 * and its owner are static and shared by both patches: the ground-contact postfix clears the
 * counter once the owner is grounded, and TryJump clears it when another character calls or the
 * character is grounded, in swim-depth liquid or attached.
 */
using System;
using HarmonyLib;
using UnityEngine;
using EventRewards.Core;

namespace EventRewards.Patches
{
    // AirJump — свой прыжок в воздухе: ванильный Character.Jump() требует земли под ногами.

    internal static class AirJump
    {
        /// <summary>
        /// Air jumps spent since the owner last stood on ground; TryJump compares it with the
        /// reward maximum.
        /// </summary>
        private static int _used;
        /// <summary>
        /// Character the counter belongs to; a call with any other character restarts counting from
        /// zero.
        /// </summary>
        private static Character _owner;

        private static readonly AccessTools.FieldRef<Character, float>
            MaxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, Vector3> CurrentVel
            = AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
        private static readonly Func<Character, bool> InLiquidSwimDepth
            = AccessTools.MethodDelegate<Func<Character, bool>>(AccessTools.Method(typeof(Character), "InLiquidSwimDepth", Type.EmptyTypes));

        /// <summary>Земля — новый отсчёт воздушных прыжков.</summary>
        public static void ResetIfGrounded(Character c)
        {
            // The _used != 0 test skips the ground query when there is nothing to reset.
            if (_used != 0 && c == _owner && c.IsOnGround()) _used = 0;
        }

        /// <summary>false — прыжок остаётся ванили.</summary>
        public static bool TryJump(Character c, bool force)
        {
            var max = RewardState.Current.DoubleJump;
            // Zero or below means no double-jump reward, so vanilla handles the jump unchanged.
            if (max <= 0) return false;

            if (c != _owner)                                   // новый владелец — счётчик с нуля
            {
                _owner = c;
                _used = 0;
            }

            // These states return false so vanilla does its own jump, and they also reset the
            // counter.
            if (c.IsOnGround() || InLiquidSwimDepth(c) || c.IsAttached()) { _used = 0; return false; }
            if (c.IsDead() || c.IsEncumbered() || c.InDodge() || c.IsKnockedBack() || c.IsStaggering()) return false;
            if (!force && c.InAttack())
                return false;
            if (c.IsSwimming() || c.IsFlying() || c.IsDebugFlying()) return false;
            if (GrapplingPoint.m_localGrappler != null) return false;
            // Example: with max 2, a third request in the same airtime finds _used == 2 and is
            // left to vanilla.
            if (_used >= max) return false;

            if (!c.HaveStamina(c.m_jumpStaminaUsage))
            {
                if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                // Returning true here still suppresses vanilla, so the player sees only the
                // stamina flash.
                return true;   // не хватает выносливости: прыжка нет, ваниль его тоже не делает
            }

            var body = Body(c);
            if (body == null) return false;

            var skill = 0f;
            var skills = c.GetSkills();
            if (skills != null) skill = skills.GetSkillFactor(Skills.SkillType.Jump);
            // Example: a skill factor of 0.5 gives a boost of 1.2, so a jump force of 10 becomes
            // 12, and the forward force is scaled the same way.
            var skillBoost = 1f + skill * 0.4f;
            var vel = body.linearVelocity;
            var jumpForce = c.m_jumpForce * skillBoost;
            // The vertical speed is only raised to the jump force: a faster upward speed is kept,
            // and a falling speed is replaced outright.
            if (vel.y < jumpForce) vel.y = jumpForce;
            vel += MoveDir(c) * (c.m_jumpForceForward * skillBoost);

            var seman = c.GetSEMan();
            var speed = c.m_speed;
            seman.ApplyStatusEffectSpeedMods(ref speed, CurrentVel(c));
            // A speed of zero or less after status-effect mods scales the whole jump vector by the
            // tired factor.
            if (speed <= 0) vel *= c.m_jumpForceTiredFactor;
            seman.ApplyStatusEffectJumpMods(ref vel);
            // When the mods leave no component above zero, the request is swallowed without
            // spending a charge.
            if (vel.x <= 0f && vel.y <= 0f && vel.z <= 0f) return true;

            _used++;
            // Resets the tracked maximum air altitude to the jump point before the jump is
            // applied.
            MaxAirAltitude(c) = c.transform.position.y;
            c.ForceJump(vel, true);
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
    internal static class AirJumpPatch
    {
        private static bool Prefix(Character __instance, bool force)
        {
            // Characters other than the local player always run the vanilla Jump.
            if (__instance != Player.m_localPlayer) return true;
            // TryJump returning true means the jump was handled, so false is returned to skip the
            // original method.
            return !AirJump.TryJump(__instance, force);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundContact))]
    internal static class AirJumpGroundPatch
    {
        /// <summary>
        /// Runs after every ground-contact update, so the counter clears as soon as landing is
        /// registered.
        /// </summary>
        private static void Postfix(Character __instance) => AirJump.ResetIfGrounded(__instance);
    }
}
