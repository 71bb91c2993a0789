using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EventRewards.Core
{
    /// <summary>
    /// Parser for the ShipSpeedPercent config value: a comma or semicolon separated list
    /// of Ship:percent records, e.g. "Raft:5, VikingShip:12.5, VikingShip_Ashlands:20".
    /// Malformed records are skipped with human-readable warnings; every
    /// parsed value is clamped to [0; 50] percent so a typo can't make a ship
    /// uncontrollable. Pure string logic, no Unity/game references, so it runs under the fast unit tests.
    /// </summary>
    public static class ShipSpeedTable
    {
        /// <summary>
        /// Parses into a dictionary of base prefab name -> percent bonus, already clamped
        /// to [0; 50]; warnings lists each skipped or adjusted record. Empty input yields an empty
        /// dictionary. Later duplicates of the same prefab win.
        /// </summary>
        public static Dictionary<string, float> Parse(string text, List<string> warnings)
        {
            var result = new Dictionary<string, float>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(text)) return result;

            // Commas and semicolons are both separators, so a decimal comma splits a record:
            // "Raft:5,5" becomes "Raft:5" and a skipped "5".
            string[] records = text.Split(new[] { ',', ';' });
            for (int i = 0; i < records.Length; i++)
            {
                string rec = records[i].Trim();
                if (rec.Length == 0) continue;
                int colon = rec.IndexOf(':');
                // A colon at the very start gives an empty name, and the record is skipped.
                string name = colon > 0 ? rec.Substring(0, colon).Trim() : "";
                string pctStr = colon > 0 ? rec.Substring(colon + 1).Trim() : "";
                float pct;
                if (name.Length == 0
                    || !float.TryParse(pctStr, NumberStyles.Float, CultureInfo.InvariantCulture, out pct)
                    || float.IsNaN(pct) || float.IsInfinity(pct))
                {
                    warnings?.Add("ShipSpeedPercent: запись '" + rec + "' пропущена — нужен вид Корабль:процент");
                    continue;
                }
                // Example: "Karve:80" is stored as 50 and "Raft:-3" as 0, each with a warning.
                float clamped = pct < 0f ? 0f : (pct > BonusCalculator.MaxShipSpeedSum ? BonusCalculator.MaxShipSpeedSum : pct);
                if (clamped != pct)
                    warnings?.Add("ShipSpeedPercent: " + name + "=" + pct.ToString(CultureInfo.InvariantCulture)
                        + " вне диапазона [0; " + BonusCalculator.MaxShipSpeedSum.ToString(CultureInfo.InvariantCulture)
                        + "], использовано " + clamped.ToString(CultureInfo.InvariantCulture));
                if (result.ContainsKey(name))
                    warnings?.Add("ShipSpeedPercent: корабль '" + name + "' указан повторно, действует последнее значение");
                result[name] = clamped;
            }
            return result;
        }

        /// <summary>
        /// Human-readable view of a parsed table: "Raft +5%, VikingShip +12.5%" in the
        /// table's own order ("нет" when empty). Culture-invariant formatting, so the
        /// text is the same whatever the locale.
        /// </summary>
        public static string Describe(Dictionary<string, float> table)
        {
            if (table == null || table.Count == 0) return "нет";
            var parts = new List<string>();
            foreach (KeyValuePair<string, float> pair in table)
                parts.Add(pair.Key + " +" + pair.Value.ToString("0.##", CultureInfo.InvariantCulture) + "%");
            return string.Join(", ", parts);
        }
    }
}
