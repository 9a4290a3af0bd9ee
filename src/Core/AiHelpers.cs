/*
 * Calls BaseAI's non-public MoveTo, LookAt and SetAlerted through reflection handles that are
 * resolved once, when the class is first used. It also adds two small helpers: a speech bubble
 * over a character, and a check for any player within a radius. Each reflective wrapper fills its
 * own static argument array, so the arrays are reused on every call instead of being allocated
 * each time.
 */
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VikingFactions.Configuration;
using VikingFactions.Core;
using VikingFactions.Wayfarers;
using VikingAI.Simulation;

namespace VikingFactions.Core
{
    /// <summary>Thin reflection bridge over the non-public <see cref="BaseAI"/> movement API.</summary>
    public static class AiHelpers
    {
        /// <summary>
        /// Each handle is looked up once. If the method cannot be found, the handle is null and the
        /// matching wrapper below does nothing.
        /// </summary>
        private static readonly MethodInfo _moveTo = AccessTools.Method(typeof(BaseAI), "MoveTo");
        private static readonly MethodInfo _lookAt = AccessTools.Method(typeof(BaseAI), "LookAt");
        private static readonly MethodInfo _setAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        private static readonly object[] _moveArgs = new object[4];
        private static readonly object[] _lookArgs = new object[1];
        private static readonly object[] _alertArgs = new object[1];

        public static bool MoveTo(BaseAI ai, float dt, Vector3 point, float dist, bool run = true)
        {
            _moveArgs[0] = dt; _moveArgs[1] = point; _moveArgs[2] = dist; _moveArgs[3] = run;
            // Returns false without invoking anything when MoveTo was not found. Otherwise it
            // returns the game method's own bool result.
            return _moveTo != null && (bool)_moveTo.Invoke(ai, _moveArgs);
        }

        public static void LookAt(BaseAI ai, Vector3 point)
        {
            _lookArgs[0] = point;
            _lookAt?.Invoke(ai, _lookArgs);
        }

        public static void SetAlerted(BaseAI ai, bool alerted)
        {
            _alertArgs[0] = alerted;
            _setAlerted?.Invoke(ai, _alertArgs);
        }

        /// <summary>
        /// Shows a speech bubble above the speaker through the vanilla NPC chat text; ttl is how
        /// many seconds the bubble stays.
        /// </summary>
        public static void Say(Character speaker, string text, float ttl = 6f)
        {
            if (Chat.instance == null || speaker == null) return;
            // The bubble is anchored 1.8 units above the speaker's object origin and is titled
            // with the speaker's name.
            Chat.instance.SetNpcText(speaker.gameObject, Vector3.up * 1.8f, 20f, ttl, speaker.m_name, text, false);
        }

        public static bool PlayerNear(Vector3 pos, float radius)
        {
            var players = Player.GetAllPlayers();
            // Squared distances are compared so no square root is taken. For example, radius 10
            // gives 100, and a player 8 units away (64) counts as near. The distance is measured
            // in full 3D, height included.
            float r2 = radius * radius;
            for (int i = 0; i < players.Count; i++)
                if (players[i] != null && (players[i].transform.position - pos).sqrMagnitude <= r2) return true;
            return false;
        }
    }
}
