/*
 * Checks the movement bonuses of worn rewards against the game's physics and the grappling hook.
 * Wear gives a reward through the console and equips it, and Plain adds an ordinary prefab item.
 * Drop drops the player from 6 m and reports the health lost and the fastest downward speed. Each
 * test starts a fresh world with this catalog and compares the plain behaviour with the behaviour
 * under the bonus.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EventRewards.Tests.Bonuses
{
    /// <summary>Air jump, falls and the grapple of a player wearing movement rewards.</summary>
    public class MovementBonusTests
    {
        const string Catalog = @"{""rewards"":[
 {""id"":""belt"",""basePrefab"":""BeltStrength"",""name"":""Пояс"",""bonuses"":{""doubleJump"":1,""fallDamage"":-50,""grappleRange"":50}},
 {""id"":""feather"",""basePrefab"":""CapeTrollHide"",""name"":""Перо"",""bonuses"":{""featherFall"":true}},
 {""id"":""feather_cape"",""basePrefab"":""CapeFeather"",""name"":""Перья"",""bonuses"":{""featherFall"":true}}]}";

        /// <summary>The reward given by the console and worn as the game equips it.</summary>
        internal static ItemDrop.ItemData Wear(Player p, string id)
        {
            // The console must answer with exactly one line that reports the item was given; the
            // new item is taken to be the last in the inventory.
            Assert.StartsWith("Выдано", TestWorld.Run("eventreward give " + id).Single());
            var item = p.GetInventory().GetAllItems().Last();
            Assert.True(p.EquipItem(item));
            return item;
        }

        /// <summary>A plain item of the prefab, put in the inventory.</summary>
        internal static ItemDrop.ItemData Plain(Player p, string prefab, int count = 1) =>
            p.GetInventory().AddItem(prefab, count, 1, 0, 0L, "", false, false);

        /// <summary>A drop from 6 m with full health: the damage taken and the fastest fall speed.</summary>
        static (float, float) Drop(Player p)
        {
            // The heal restores full health so damage from an earlier drop does not carry into
            // this one.
            p.Heal(100f);
            p.transform.position = new Vector3(0f, 6f, 0f);
            float fastest = 0f;
            for (int i = 0; i < 80; i++)
            {
                TestWorld.Tick();
                // Downward speed is negative, so the minimum over the 80 ticks is the fastest
                // fall.
                fastest = System.Math.Min(fastest, p.GetComponent<Rigidbody>().linearVelocity.y);
            }
            Assert.True(p.IsOnGround());
            return (p.GetMaxHealth() - p.GetHealth(), fastest);
        }

        [Fact]
        public void DoubleJump_JumpsInTheAirAsOftenAsTheBonus_AndCountsAgainAfterLanding()
        {
            var p = TestWorld.Start(Catalog);
            var body = p.GetComponent<Rigidbody>();
            // The second Jump, five ticks after the first, comes while airborne.
            p.Jump();
            TestWorld.Tick(5);
            p.Jump();
            Assert.True(body.linearVelocity.y < p.m_jumpForce);   // no reward: no jump in the air
            // Forty ticks are left so the player lands before the next phase.
            TestWorld.Tick(40);

            Wear(p, "belt");
            p.Jump();
            TestWorld.Tick(5);
            p.Jump();
            // doubleJump 1 allows one air jump: the second press reaches the full jump force and
            // the third does not.
            Assert.True(body.linearVelocity.y >= p.m_jumpForce);
            TestWorld.Tick();
            p.Jump();
            Assert.True(body.linearVelocity.y < p.m_jumpForce);   // the one air jump is used up
            TestWorld.Tick(60);

            // The landing gives it back, also for a step off a ledge with no jump from the ground.
            p.transform.position = new Vector3(0f, 3f, 0f);
            // Stepping off from 3 m without a ground jump still leaves the air jump available two
            // ticks later.
            TestWorld.Tick(2);
            p.Jump();
            Assert.True(body.linearVelocity.y >= p.m_jumpForce);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void FallDamagePercent_AndFeatherFall_SoftenTheLanding()
        {
            var p = TestWorld.Start(Catalog);
            // Regeneration is turned off so the health lost equals the fall damage exactly.
            p.m_healthRegen = 0f;
            var (plain, plainSpeed) = Drop(p);
            Assert.True(plain > 15f);
            var belt = Wear(p, "belt");
            // fallDamage −50 halves the plain damage, compared to three decimal places.
            Assert.Equal(plain / 2f, Drop(p).Item1, 3);
            p.UnequipItem(belt);
            Wear(p, "feather");
            var (feathered, fallSpeed) = Drop(p);
            // featherFall caps the fall at −5 and removes the damage, while the plain fall went
            // faster than −5.
            Assert.Equal((0f, -5f), (feathered, fallSpeed));
            Assert.True(plainSpeed < -5f);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CapeFeather_AloneOrWithFeatherFall_LandsSlowWithNoDamage(bool reward)
        {
            var p = TestWorld.Start(Catalog);
            p.m_healthRegen = 0f;
            if (reward) Wear(p, "feather_cape");
            else Assert.True(p.EquipItem(Plain(p, "CapeFeather")));
            // The plain CapeFeather and the featherFall reward on a CapeFeather both land at −5
            // with no damage.
            Assert.Equal((0f, -5f), Drop(p));
        }

        [Fact]
        public void GrappleRange_HookFliesFartherAndTheRopeIsLonger()
        {
            var p = TestWorld.Start(Catalog);
            var hook = Plain(p, "GrapplingHook");
            // Zero spread makes each throw fly straight, so the two reaches can be compared.
            hook.m_shared.m_attack.m_projectileAccuracy = 0f;
            Assert.True(p.EquipItem(hook));
            GrapplingPoint Throw()
            {
                Assert.True(p.StartAttack(false));
                TestWorld.Tick(40);
                return GrapplingPoint.m_localGrappler;
            }

            var plain = Throw();
            var reach = Utils.DistanceXZ(plain.transform.position, p.transform.position);
            Assert.Equal(20f, plain.m_maxLength);
            // The first hook is destroyed so that the next throw sets a new local grappler.
            Object.Destroy(plain.gameObject);

            Wear(p, "belt");
            var far = Throw();
            // grappleRange 50 makes the throw reach 1.5 times farther and the rope 20 × 1.5 = 30
            // m; precision 0 compares the distances rounded to whole metres.
            Assert.Equal(reach * 1.5f, Utils.DistanceXZ(far.transform.position, p.transform.position), 0);
            Assert.Equal(30f, far.m_maxLength);
        }
    }
}
