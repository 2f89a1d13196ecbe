/*
 * Turns literal status amounts in an upgrade's description into placeholders. Template walks the
 * upgrade's character trigger effects, resolves each status to a plain display name and records
 * add-status amounts under a path built from trigger, effect and status indexes. Bind then
 * rewrites "name number" or "number name" phrases to "{[path]}". A name and count pair that also
 * appears on any other effect stays literal.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DivineWar
{
    internal static class EssenceDescriptionText
    {
        internal static string Template(string text, CardUpgradeData upgrade, System.Func<string, string> statusName = null)
        {
            // Blank text comes back unchanged.
            if (string.IsNullOrWhiteSpace(text)) return text;
            var amounts = new List<Amount>();
            var ambiguous = new HashSet<string>(System.StringComparer.Ordinal);
            var triggers = upgrade.GetCharacterTriggerUpgrades();
            for (int i = 0; i < triggers.Count; i++)
            {
                // e counts every effect, including ones without statuses, so paths match positions
                // in GetEffects.
                int e = 0;
                foreach (var effect in triggers[i].GetEffects())
                {
                    bool add = effect.GetEffectStateName()?.StartsWith("CardEffectAddStatusEffect", System.StringComparison.Ordinal) == true && !effect.GetParamBool2();
                    var statuses = effect.GetParamStatusEffects();
                    for (int j = 0; statuses != null && j < statuses.Length; j++)
                    {
                        // Skipped entries still advance j, so paths keep the array index.
                        if (statuses[j] == null || statuses[j].count <= 0 || string.IsNullOrWhiteSpace(statuses[j].statusId)) continue;
                        string name = statusName != null ? statusName(statuses[j].statusId) : null;
                        // The callback's name wins; the localized name is the fallback, and a
                        // status with neither is skipped.
                        if (string.IsNullOrWhiteSpace(name) && !StatusEffectManager.TryGetLocalizedName(statuses[j].statusId, out name)) continue;
                        // Tags are stripped so the name matches plain text.
                        name = Regex.Replace(name, "<[^>]+>", "");
                        if (add) amounts.Add(new Amount(name, statuses[j].count, "charactertrigger" + i + ".effect" + e + ".status" + j + ".power"));
                        else ambiguous.Add(name + "|" + statuses[j].count.ToString(CultureInfo.InvariantCulture));
                    }
                    e++;
                }
            }
            // Example: an add effect lists Armor 3 and another effect also lists Armor 3, so Armor
            // 3 is removed and stays literal.
            amounts.RemoveAll(a => ambiguous.Contains(a.Name + "|" + a.Count.ToString(CultureInfo.InvariantCulture)));
            return Bind(text, amounts);
        }
        internal static string Bind(string text, IEnumerable<Amount> amounts)
        {
            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var amount in amounts)
            {
                if (string.IsNullOrEmpty(amount.Name)) continue;
                string count = amount.Count.ToString(CultureInfo.InvariantCulture);
                // Only the first amount per name and count is bound.
                if (!seen.Add(amount.Name + "|" + count)) continue;
                string name = Regex.Escape(amount.Name), number = Regex.Escape(count), parameter = "{[" + amount.Parameter + "]}";
                // With Armor, 3 and path P, "Armor +3" becomes "Armor +{[P]}"; "Armor 30" and
                // "Armor 3.5" fail the lookahead.
                text = Regex.Replace(text, name + "(?<gap>\\s*)(?<sign>\\+?)" + number + "(?!\\d|\\.\\d)", m => amount.Name + m.Groups["gap"].Value + m.Groups["sign"].Value + parameter);
                // "3 层 Armor" becomes "{[P]} 层 Armor"; the lookbehind rejects "13" or "0.3".
                text = Regex.Replace(text, "(?<![\\d.])" + number + "(?<gap>\\s*(?:层|点)?\\s*)" + name, m => parameter + m.Groups["gap"].Value + amount.Name);
            }
            return text;
        }
        internal readonly struct Amount { internal readonly string Name, Parameter; internal readonly int Count; internal Amount(string name, int count, string parameter) { Name = name; Count = count; Parameter = parameter; } }
    }
}
