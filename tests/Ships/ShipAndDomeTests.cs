/*
 * Checks how reward bonuses change tagged ships and shield generators: speed, rudder and rowing
 * multipliers, hull armor, fire immunity, fair wind, weather around a ship, and dome radius with
 * calming. Ships are spawned and boarded, tagged through the eventreward ship command, and then
 * their physics are stepped directly. The generator is tagged by hovering it and using eventreward
 * piece. Plain copies placed beside the tagged ones show that bonuses apply only to tagged
 * objects.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EventRewards.Tests.Ships
{
    public class ShipAndDomeTests
    {
        /// <summary>
        /// Four rewards: a boat with speed, rudder, row and armor bonuses and fireproof; one with
        /// fair wind; one with weather bonuses; and a shield generator with a calm dome of radius
        /// 40.
        /// </summary>
        private const string Catalog = @"{""rewards"":[
            {""id"":""boat"",""name"":""Драккар"",""basePrefab"":""Karve"",""bonuses"":{""shipSpeed"":20,""rudder"":50,""rowSpeed"":30,""hullArmor"":40,""fireproof"":true}},
            {""id"":""windboat"",""name"":""Ветер"",""basePrefab"":""Karve"",""bonuses"":{""fairWind"":true}},
            {""id"":""weatherboat"",""name"":""Ясно"",""basePrefab"":""Karve"",""bonuses"":{""mistClear"":12,""fogClear"":50,""rainCloud"":true}},
            {""id"":""dome"",""name"":""Купол"",""basePrefab"":""piece_shieldgenerator"",""bonuses"":{""calmDome"":true,""domeRadius"":40}}]}";

        /// <summary>
        /// Spawns a Karve and boards the player. A non-null id tags the boarded ship through the
        /// console, while null gives a plain ship for comparison.
        /// </summary>
        private static Ship Tagged(Player player, string id, Vector3 at)
        {
            Ship ship = GameWorld.Spawn("Karve", at).GetComponent<Ship>();
            ship.Board(player);
            if (id != null) Assert.Contains("теперь", TestWorld.Run("eventreward ship " + id).Single());
            return ship;
        }

        /// Velocity and turn rate after one second of the owner's simulation.
        private static (float sail, float row, float turn) Sail(Ship ship)
        {
            ship.m_speed = Ship.Speed.Full;
            // Velocity is reset before each step, so each reading is what one second does from
            // rest.
            ship.m_velocity = Vector3.zero;
            ship.CustomFixedUpdate(1f);
            float sail = ship.m_velocity.magnitude;
            // The second step at slow speed with full rudder yields the rowing speed and the turn
            // rate.
            ship.m_speed = Ship.Speed.Slow;
            ship.m_velocity = Vector3.zero;
            ship.m_rudderValue = 1f;
            ship.CustomFixedUpdate(1f);
            return (sail, ship.m_velocity.magnitude, ship.m_angularVelocity);
        }

        [Fact]
        public void ShipSpeedRudderRowAndServerPercent_ScaleTheTaggedShip()
        {
            Player player = TestWorld.Start(Catalog);
            var plain = Sail(Tagged(player, null, new Vector3(100f, 0f, 0f)));
            Ship boat = Tagged(player, "boat", Vector3.zero);
            var tagged = Sail(boat);
            // Sail speed is expected at plain × 1.2 × 1.2, with shipSpeed 20.
            Assert.Equal(plain.sail * 1.2f * 1.2f, tagged.sail, 4);
            // Row speed is expected at plain × 1.44 × 1.3 × 1.3, with shipSpeed 20 and rowSpeed
            // 30.
            Assert.Equal(plain.row * 1.44f * 1.3f * 1.3f, tagged.row, 4);
            // Turn rate is expected at 0.5 × 1.5 (rudder 50) × 1.44 × 1.69, plus tagged.row × 0.1
            // × 1.5.
            Assert.Equal(0.5f * 1.5f * 1.44f * 1.69f + tagged.row * 0.1f * 1.5f, tagged.turn, 3);

            // A server setting of Karve:10 adds a further factor of 1.21; finally clears it so
            // later tests see no override.
            PluginConfig.ShipSpeedPercent.Value = "Karve:10";
            try { Assert.Equal(tagged.sail * 1.21f, Sail(boat).sail, 4); }
            finally { PluginConfig.ShipSpeedPercent.Value = ""; }
        }

        [Fact]
        public void HullArmorFireproofFairWindAndHover_ApplyOnlyToTaggedShips()
        {
            Player player = TestWorld.Start(Catalog);
            Ship plain = Tagged(player, null, new Vector3(100f, 0f, 0f));
            Ship boat = Tagged(player, "boat", Vector3.zero);
            var hit = new HitData();
            hit.m_damage.m_blunt = 100f;
            plain.GetComponent<WearNTear>().RPC_Damage(0L, hit);
            hit = new HitData();
            hit.m_damage.m_blunt = 100f;
            boat.GetComponent<WearNTear>().RPC_Damage(0L, hit);
            // The same 100 blunt hit leaves the plain hull at 400 and the armored boat at 440.
            Assert.Equal(400f, plain.GetComponent<WearNTear>().GetHealth(), 3);
            Assert.Equal(440f, boat.GetComponent<WearNTear>().GetHealth(), 3);

            plain.TakeAshlandsDamage(1f);
            // Ashlands damage hurts only the plain ship, and the fireproof boat keeps its 440.
            boat.TakeAshlandsDamage(1f);
            Assert.True(plain.GetComponent<WearNTear>().GetHealth() < 400f);
            Assert.Equal(440f, boat.GetComponent<WearNTear>().GetHealth(), 3);

            Assert.False(boat.IsWindControllActive());
            // Fair wind stays off on the boat and is on only for the windboat reward.
            Assert.True(Tagged(player, "windboat", new Vector3(0f, 0f, 200f)).IsWindControllActive());
            // The tagged ship's hover text shows the reward name and its fire immunity, while the
            // plain ship shows no reward line.
            string hover = boat.GetComponentInChildren<ShipControlls>(true).GetHoverText();
            Assert.Contains("Драккар", hover);
            Assert.Contains("Не горит", hover);
            Assert.DoesNotContain("Дар асов", plain.GetComponentInChildren<ShipControlls>(true).GetHoverText());
        }

        [Fact]
        public void Weather_MistFieldFogThinningAndRainNearTheShip()
        {
            Player player = TestWorld.Start(Catalog);
            float clearFog = RenderSettings.fogDensity;
            // Clearing the forced environment lets the current environment change during the test.
            EnvMan.instance.m_forceEnv = "";
            Ship ship = Tagged(player, "weatherboat", Vector3.zero);
            ship.Leave(player);
            // Thirty ticks of 0.1 s give the environment time to change, with the player still
            // near the ship after leaving it.
            TestWorld.Tick(30, 0.1f);

            var field = ship.GetComponentInChildren<ParticleSystemForceField>(true);
            Assert.NotNull(field);
            // The particle force field's end range equals mistClear 12.
            Assert.Equal(12f, field.endRange);
            Assert.Equal("LightRain", EnvMan.instance.m_currentEnv.m_name);
            // Fog must fall below 90 percent of the environment's own density, which fogClear 50
            // produces.
            Assert.True(RenderSettings.fogDensity < EnvMan.instance.m_currentEnv.m_fogDensity * 0.9f);

            // Moving the player 1000 m away restores the clear environment and its original fog
            // density.
            player.transform.position = new Vector3(1000f, 0f, 0f);
            TestWorld.Tick(30, 0.1f);
            Assert.Equal("Clear", EnvMan.instance.m_currentEnv.m_name);
            Assert.Equal(clearFog, RenderSettings.fogDensity, 6);
        }

        [Fact]
        public void ShieldGenerator_DomeRadiusCalmDomeAndHover()
        {
            Player player = TestWorld.Start(Catalog);
            var generator = GameWorld.Spawn("piece_shieldgenerator", Vector3.zero).GetComponent<ShieldGenerator>();
            var monster = new GameObject("Greyling").AddComponent<Character>();
            monster.transform.position = new Vector3(25f, 0f, 0f);
            var ai = monster.gameObject.AddComponent<MonsterAI>();
            player.transform.position = new Vector3(20f, 0f, 0f);
            TestWorld.Tick();
            // Before tagging, the radius is 30 and the monster 5 m away targets the player.
            Assert.Equal(30f, generator.m_radius, 3);
            Assert.Same(player, ai.GetTargetCreature());

            player.m_hovering = generator.gameObject;
            // The piece command tags the generator the player is hovering.
            Assert.Contains("теперь", TestWorld.Run("eventreward piece dome").Single());
            TestWorld.Tick(3);
            Assert.Equal(40f, generator.m_radius, 3);
            // With the calm dome, the monster loses its target even though the player stands
            // inside the 40 m radius.
            Assert.Null(ai.GetTargetCreature());
            string hover = generator.GetHoverText();
            Assert.Contains("Купол сейчас: 40 м", hover);
            Assert.Contains("Радиус купола: <color=orange>40 м", hover);

            // Removing the tag restores radius 30, and the monster targets the player again.
            Assert.Contains("снята", TestWorld.Run("eventreward piece clear").Single());
            TestWorld.Tick(3);
            Assert.Equal(30f, generator.m_radius, 3);
            Assert.Same(player, ai.GetTargetCreature());
        }
    }
}
