/*
 * Handles player interaction with visiting wayfarers, and every entry point first checks
 * WayfarerBrainModule.IsWayfarer. Hover text and dialogue come from the ZDO ints "VF_WF_State" and
 * "VF_WF_Mood", plus night time, the in-bed flag and HospitalityScanner.LastEvaluatedComfort. A
 * plain use speaks one line, Shift+use opens a report in the TextViewer, and giving a consumable
 * or coin item removes one from the player and raises the mood value.
 */
using HarmonyLib;
using UnityEngine;
using VikingAI.Core;
using VikingAI.NPC.Dialogue;
using VikingAI.Profiles;
using VikingFactions.Core;

namespace VikingFactions.Wayfarers
{
    /// <summary>
    /// Custom interaction loops for visiting wayfarers.
    /// </summary>
    public sealed class WayfarerInteractionHandler : INpcInteractionHandler
    {
        public string Id => "VikingFactions.WayfarerInteraction";

        /// <summary>
        /// Shared contextual dialogue bundles for the visiting wayfarer.
        /// </summary>
        private static readonly string[] _contentLines =
        [
            "May the Aesir bless your hall, chieftain. A warm hearth and a full bowl are rare gifts in these wilds.",
            "A fine roof against the wind. It does a voyager's heart good to sit by your fire.",
            "May fair winds fill your sails. This hall is an oasis in the untamed wilderness."
        ];

        /// <summary>
        /// Spoken whenever mood is negative, ahead of the bed and cold checks.
        /// </summary>
        private static readonly string[] _hungryLines =
        [
            "The journey was long and my stomach rumbles. Do you have any spare bread or roasted meat in your chests?",
            "A grand hearth, but your larders seem bare. A traveler cannot walk far on an empty belly.",
            "Pardon me, friend, but is there any food to spare in the hall chests?"
        ];

        /// <summary>
        /// Spoken at night when the wayfarer's ZDO is not marked in bed.
        /// </summary>
        private static readonly string[] _noBedLines =
        [
            "The night frost bites through these rags. Is there an empty bunk where a traveler may rest until dawn?",
            "The shadows lengthen and my legs grow heavy. I am searching for a spare bed in your hall tonight.",
            "Sleeping on cold floorboards again, it seems... unless there is a spare cot nearby?"
        ];

        /// <summary>
        /// Spoken when the last evaluated comfort is 0 or below.
        /// </summary>
        private static readonly string[] _coldLines =
        [
            "The chill seeps deep into these old bones. Without firewood, even the grandest longhouse is a drafty tomb.",
            "The hearth has grown cold, chieftain. A traveler needs warmth to weather the night."
        ];

        public bool CanInteract(Character npc, AgentBehaviorProfile profile, Player player)
        {
            return WayfarerBrainModule.IsWayfarer(npc, out _);
        }

        public string GetHoverSuffix(Character npc, AgentBehaviorProfile profile, Player player)
        {
            if (!WayfarerBrainModule.IsWayfarer(npc, out var zdo))
            {
                return "";
            }

            var state = zdo.GetInt("VF_WF_State", 0);
            var mood = zdo.GetInt("VF_WF_Mood", 0);

            // Every state other than Moving and Departing, Hospitality included, shows the current
            // visiting activity.
            string stateStr = state switch
            {
                (int)WayfarerState.Moving => "Approaching the settlement",
                (int)WayfarerState.Departing => "Departing the settlement",
                _ => GetVisitingActivity(npc, zdo)
            };

            // Only the sign of mood matters here: below 0 is hungry, above 0 content, exactly 0
            // resting.
            string moodStr = mood < 0
                ? "<color=orange>Hungry (Larders empty)</color>"
                : (mood > 0 ? "<color=#98FB98>Content (Well fed & warm)</color>" : "Resting traveler");

            return $"Status: {stateStr}\nMood: {moodStr}\n[<color=yellow><b>$KEY_Use</b></color>] Talk\n[<color=yellow><b>Shift+$KEY_Use</b></color>] Inquire";
        }

        public bool OnInteract(Character npc, AgentBehaviorProfile profile, Player player, bool hold, bool alt)
        {
            // Hold interactions are left unhandled.
            if (hold)
            {
                return false;
            }

            if (!WayfarerBrainModule.IsWayfarer(npc, out var zdo))
            {
                return false;
            }

            if (alt)
            {
                ShowInquireReport(npc, zdo);
            }
            else
            {
                SpeakContextualDialogue(npc, zdo, player);
            }

            return true;
        }

        public bool OnUseItem(Character npc, AgentBehaviorProfile profile, Player player, ItemDrop.ItemData item)
        {
            if (item == null || player == null || !WayfarerBrainModule.IsWayfarer(npc, out var zdo))
            {
                return false;
            }

            // Mood is floored at 1, so any food lifts a hungry guest straight to content: -3
            // becomes max(1, -2) = 1, while 2 becomes 3.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            {
                player.GetInventory().RemoveOneItem(item);
                var mood = zdo.GetInt("VF_WF_Mood", 0);
                zdo.Set("VF_WF_Mood", Mathf.Max(1, mood + 1));
                AiHelpers.Say(npc, $"Thank you, friend! {item.m_shared.m_name} warms a traveler's soul.");
                player.Message(MessageHud.MessageType.TopLeft, $"Offered {item.m_shared.m_name} to {npc.GetHoverName()}");
                return true;
            }

            // Any item whose name contains "coin", ignoring case, qualifies. Coins add 2 with no
            // floor, so a mood of -3 only reaches -1 and the guest is still hungry.
            if (item.m_shared.m_name == "$item_coins" || item.m_shared.m_name.IndexOf("coin", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                player.GetInventory().RemoveOneItem(item);
                var mood = zdo.GetInt("VF_WF_Mood", 0);
                zdo.Set("VF_WF_Mood", mood + 2);
                AiHelpers.Say(npc, "A generous gift, chieftain! May your coffers ever overflow.");
                player.Message(MessageHud.MessageType.TopLeft, $"Gave coin to {npc.GetHoverName()}");
                return true;
            }

            return false;
        }

        private static string GetVisitingActivity(Character npc, ZDO zdo)
        {
            // Night takes priority: a guest not in bed is shown seeking one even when hungry.
            if (EnvMan.instance != null && EnvMan.IsNight())
            {
                if (!zdo.GetBool(ZDOVars.s_inBed, false))
                {
                    return "Seeking a bed for the night";
                }
                return "Sleeping in bunk";
            }

            if (zdo.GetInt("VF_WF_Mood", 0) < 0)
            {
                return "Searching larders for food";
            }

            return "Warming by the hearth";
        }

        /// <summary>
        /// Priority order: Moving, Departing, hunger, night without a bed, cold hearth, then a
        /// content line picked at random.
        /// </summary>
        private static void SpeakContextualDialogue(Character npc, ZDO zdo, Player player)
        {
            var ai = npc.GetBaseAI();
            if (ai != null)
            {
                // Before speaking, the wayfarer stops and turns to face the player.
                ai.StopMoving();
                AiHelpers.LookAt(ai, player.transform.position);
            }

            int state = zdo.GetInt("VF_WF_State", 0);
            int mood = zdo.GetInt("VF_WF_Mood", 0);

            if (state == (int)WayfarerState.Moving)
            {
                AiHelpers.Say(npc, "Hail! I saw the smoke of your chimney. May a weary traveler share your hearth for a time?");
                return;
            }

            if (state == (int)WayfarerState.Departing)
            {
                AiHelpers.Say(npc, "The hearth is cold, friend. I must get back on the road before dusk.");
                return;
            }

            // Contextual checks
            if (mood < 0)
            {
                AiHelpers.Say(npc, _hungryLines[UnityEngine.Random.Range(0, _hungryLines.Length)]);
                return;
            }

            if (EnvMan.instance != null && EnvMan.IsNight() && !zdo.GetBool(ZDOVars.s_inBed, false))
            {
                AiHelpers.Say(npc, _noBedLines[UnityEngine.Random.Range(0, _noBedLines.Length)]);
                return;
            }

            if (HospitalityScanner.LastEvaluatedComfort <= 0)
            {
                AiHelpers.Say(npc, _coldLines[UnityEngine.Random.Range(0, _coldLines.Length)]);
                return;
            }

            AiHelpers.Say(npc, _contentLines[UnityEngine.Random.Range(0, _contentLines.Length)]);
        }

        private static void ShowInquireReport(Character npc, ZDO zdo)
        {
            int state = zdo.GetInt("VF_WF_State", 0);
            int mood = zdo.GetInt("VF_WF_Mood", 0);
            // Without ZNet, now is 0; a missing "VF_WF_Since" defaults to now, giving 0 minutes,
            // and Max clamps negative results. Example: now 1000 and since 640 give (360 / 60) = 6
            // minutes.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
            float since = zdo.GetFloat("VF_WF_Since", (float)now);
            int mins = Mathf.Max(0, (int)((now - since) / 60.0));

            string stateText = state switch
            {
                (int)WayfarerState.Moving => "Traveling toward your mead hall",
                (int)WayfarerState.Hospitality => "Guest at your hearth",
                (int)WayfarerState.Departing => "Departing back into the wild",
                _ => "Visiting"
            };

            string moodText = mood < 0
                ? "<color=orange>Starving</color> (Needs food in nearby chests)"
                : (mood > 0 ? "<color=#98FB98>Satiated</color> (Well fed from hall larders)" : "Rations holding");

            // This uses the scanner's last stored comfort value, not a fresh evaluation near this
            // guest.
            int score = HospitalityScanner.LastEvaluatedComfort;
            string fireText = score > 0
                ? $"<color=#98FB98>Warm & Sheltered</color> (Comfort {score})"
                : "<color=orange>Cold</color> (Fireplace needs wood)";

            string sleepText = EnvMan.instance != null && EnvMan.IsNight()
                ? (zdo.GetBool(ZDOVars.s_inBed, false) ? "<color=#98FB98>Resting</color> (Bunk reserved)" : "<color=orange>Weary</color> (Needs an empty bed)")
                : "Resting by the fire";

            string report = $"<color=#E0D0B0><b>Wayfarer Guest Dossier</b></color>\n\n" +
                            $"<b>Status:</b> {stateText}\n" +
                            $"<b>Time at Hearth:</b> {mins} minutes\n" +
                            $"<b>Larder & Food:</b> {moodText}\n" +
                            $"<b>Hearth Fire:</b> {fireText}\n" +
                            $"<b>Rest:</b> {sleepText}\n\n" +
                            $"<i>\"May Odin smile upon the hall that shelters the voyager.\"</i>";

            // Without a TextViewer instance the report is built but not shown.
            if (TextViewer.instance != null)
            {
                TextViewer.instance.ShowText(TextViewer.Style.Raven, "Wayfarer's Report", report, true);
            }
        }
    }
}
