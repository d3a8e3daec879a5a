// Stand-in for the game's camera, console and message display (global namespace): the game
// camera follows the local player in its own LateUpdate, the console keeps its input line and
// its output, and the message display keeps what it was asked to show.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HeatDistortImageEffect : MonoBehaviour
{
    public float m_intensity;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public Camera m_skyCamera;
    public HeatDistortImageEffect m_heatDistortImageEffect;
    public float m_shake;

    private void Awake()
    {
        instance = this;
        gameObject.AddComponent<Camera>();
        GameObject sky = new GameObject("SkyCamera");
        sky.transform.SetParent(transform, false);
        m_skyCamera = sky.AddComponent<Camera>();
        m_skyCamera.enabled = false;
        m_heatDistortImageEffect = gameObject.AddComponent<HeatDistortImageEffect>();
        m_heatDistortImageEffect.enabled = false;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Places the camera behind and above the local player, looking slightly down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        m_shake = Mathf.MoveTowards(m_shake, 0f, Time.deltaTime);
        if (Player.m_localPlayer != null)
        {
            transform.SetPositionAndRotation(Player.m_localPlayer.transform.position + new Vector3(0f, 2.5f, -5f), Quaternion.Euler(15f, 0f, 0f));
        }
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        if ((point - transform.position).magnitude <= range)
        {
            m_shake = Mathf.Max(m_shake, strength);
        }
    }
}

public class GuiInputField
{
    public string text { get; set; } = string.Empty;
}

public class Terminal : MonoBehaviour
{
    public GuiInputField m_input = new GuiInputField();
    public readonly List<string> m_chatBuffer = new List<string>();

    public void AddString(string text) { m_chatBuffer.Add(text); }

    /// <summary>The game's own handling of an entered line: it knows none of the mod's words.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputText()
    {
        string text = m_input.text.Trim();
        m_input.text = string.Empty;
        if (text.Length > 0)
        {
            AddString("Unknown command: " + text);
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public readonly List<(MessageType Type, string Text)> m_messages = new List<(MessageType, string)>();

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool quiet = false, bool localize = true)
    {
        m_messages.Add((type, text));
    }
}
