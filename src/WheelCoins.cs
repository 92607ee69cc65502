/*
 * Keeps wheel coins that characters are carrying until they can be cashed in. Grant either awards
 * the points at once or, when coins need the goal, adds to a per-character count and spawns
 * floating coin sprites. Each frame Update positions those sprites above the carrier and settles
 * entries: points on reaching the goal, loss on death, expiry when play stops. Finished characters
 * are gathered in a reused list and removed only after the dictionary loop, since the dictionary
 * cannot change while it is enumerated. It also resets the trap risk levels whenever no round is
 * in play.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UCHLuckyWheel
{
    internal class WheelCoins : MonoBehaviour
    {
        /// <summary>
        /// Count is the number of coins owed and can exceed Visuals, which holds at most MaxShown
        /// sprites.
        /// </summary>
        class Carried { public int Count; public readonly List<GameObject> Visuals = new List<GameObject>(); }

        const int MaxShown = 9;    // mehr passen optisch sonst nicht mehr neben den Kopf
        /// <summary>
        /// Horizontal gap between neighbouring coin sprites, in world units.
        /// </summary>
        const float Spacing = 0.42f;

        static readonly Dictionary<Character, Carried> carried = new Dictionary<Character, Carried>();
        /// <summary>
        /// Reused each frame to avoid allocating a new list for the characters to remove.
        /// </summary>
        static readonly List<Character> done = new List<Character>();

        internal static void Grant(Character c, int count)
        {
            // Null characters and zero or negative counts are ignored, so no entry is created for
            // them.
            if (c == null || count <= 0) return;
            if (!Plugin.CoinNeedsGoal.Value) { Award(c, count, "sofort"); return; }
            Carried ca;
            if (!carried.TryGetValue(c, out ca)) { ca = new Carried(); carried[c] = ca; }
            ca.Count += count;
            // Sprites are only added up to the smaller of Count and MaxShown; with Count 12 there
            // are 9 sprites, and later grants add none.
            while (ca.Visuals.Count < Mathf.Min(ca.Count, MaxShown))
                ca.Visuals.Add(CreateVisual(c));
            Plugin.Log.LogInfo("[Coin] '" + c.name + "' trägt jetzt " + ca.Count +
                " Glücksrad-Münze(n); Punkt gibt es im Ziel (eigene Figur: " + c.hasAuthority + ")");
        }

        static void Award(Character c, int count, string when)
        {
            // Only the instance with authority over the character awards points, so the point is
            // counted once rather than on every client.
            if (!c.hasAuthority) return;
            ScoreKeeper sk = ScoreKeeper.Instance;
            for (int i = 0; i < count; i++)
            {
                // One AwardPoint call per coin; if there is no ScoreKeeper or the call refuses,
                // the failure is logged and the loop continues.
                bool granted = sk != null && sk.AwardPoint(new PointBlock(PointBlock.pointBlockType.coin, c.networkNumber), false);
                Plugin.Log.LogInfo(granted
                    ? "[Coin] Münzpunkt für '" + c.name + "' (Spieler " + c.networkNumber + ") vergeben (" + when + ")"
                    : "[Coin] Münzpunkt für '" + c.name + "' NICHT vergeben: Münzpunkte sind in den Regeln aus oder kein ScoreKeeper");
            }
        }

        static GameObject CreateVisual(Character c)
        {
            GameObject go = new GameObject("LuckyWheelCoin");
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = WheelGraphics.CoinSprite;
            SpriteRenderer body = c.GetComponentInChildren<SpriteRenderer>();
            // Copying the body's sorting layer and using a high order keeps the coin drawn over
            // the character rather than behind it.
            if (body != null) sr.sortingLayerID = body.sortingLayerID;
            sr.sortingOrder = 600;
            return go;
        }

        void Update()
        {
            bool inPlay = LuckyWheelTrap.InPlay();
            // Runs every frame outside play, not just once at round end.
            if (!inPlay) LuckyWheelTrap.ResetRiskLevels();
            if (carried.Count == 0) return;
            done.Clear();
            foreach (KeyValuePair<Character, Carried> kv in carried)
            {
                Character c = kv.Key;
                Carried ca = kv.Value;
                // Order matters: a missing character or ended round expires the coins before goal
                // or death are checked, so nothing is awarded after play stops.
                if (c == null || !inPlay)
                { Plugin.LogVerbose("[Coin] Glücksrad-Münze verfällt (Runde vorbei)"); done.Add(c); }
                else if (c.Success)
                { Award(c, ca.Count, "im Ziel"); done.Add(c); }
                else if (c.Dead || c.Dying)
                {
                    Plugin.Log.LogInfo("[Coin] '" + c.name + "' ist gestorben, " + ca.Count +
                        " Glücksrad-Münze(n) verloren");
                    done.Add(c);
                }
                else
                {
                    Vector3 p = c.transform.position;
                    int n = ca.Visuals.Count;
                    for (int i = 0; i < n; i++)
                    {
                        if (ca.Visuals[i] == null) continue;
                        // Centres the row on the character: with n = 3 the offsets are -0.42, 0
                        // and 0.42.
                        float x = (i - (n - 1) / 2f) * Spacing;
                        // Each coin bobs by up to 0.08 units, shifted in phase by 0.7 per index so
                        // they do not move in step.
                        float bob = Mathf.Sin(Time.time * 4f + i * 0.7f) * 0.08f;
                        ca.Visuals[i].transform.position = new Vector3(p.x + x, p.y + 1.5f + bob, p.z);
                    }
                }
            }
            // Sprites are destroyed together with the entry so none are left floating once their
            // coins are settled.
            foreach (Character ch in done)
            {
                Carried hold;
                if (!carried.TryGetValue(ch, out hold)) continue;
                foreach (GameObject v in hold.Visuals) if (v != null) Destroy(v);
                carried.Remove(ch);
            }
        }
    }
}
