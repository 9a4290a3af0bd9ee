// Stand-in for the game's HUD: Chat (speech bubbles), MessageHud, Minimap pins and TextViewer; each prints what it shows.
using System.Collections.Generic;
using UnityEngine;

public class Chat : MonoBehaviour
{
    public static Chat instance;

    private void Awake() => instance = this;

    /// <summary>A speech bubble above an NPC.</summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        var loc = Localization.instance;
        // Only topic and text are used here; talker, offset, cullDistance, ttl and large, which in
        // the game place, fade and size the bubble over the talker, are ignored.
        HudLog.Show($"[{(loc != null ? loc.Localize(topic) : topic)}] {(loc != null ? loc.Localize(text) : text)}");
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        HudLog.Show($"[{type}] {shown}" + (amount > 0 ? " x" + amount : ""));
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
    }

    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();

    private void Awake() => instance = this;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked = false, long ownerID = 0)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save };
        m_pins.Add(pin);
        HudLog.Show($"[Pin {type}] {name} at ({pos.x:F0}, {pos.z:F0})");
        return pin;
    }
}

public class TextViewer : MonoBehaviour
{
    public enum Style { Rune, Intro, Raven }

    public static TextViewer instance;

    private void Awake() => instance = this;

    public void ShowText(Style style, string topic, string text, bool autoHide)
    {
        HudLog.Show($"[{style}] {topic}");
        HudLog.Show(text);
    }
}
