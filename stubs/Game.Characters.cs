// Stand-in for the game's characters and things that take hits (global namespace): characters
// with health, a body and ground contact, the local player, status effects, hit data, trees
// that fall when chopped through, and the marker components the mod looks for (pieces, doors,
// ships, fish, sound effects, altars).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public HitType m_hitType;
    public int m_toolTier;
}

public struct DamageTypes
{
    public float m_blunt;
    public float m_chop;
    public float m_fire;
    public float m_lightning;

    /// <summary>What a character loses: chopping only harms trees.</summary>
    public float GetTotalDamage() => m_blunt + m_fire + m_lightning;
}

public class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    public readonly HashSet<int> m_statusEffects = new HashSet<int>();

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Contains(nameHash);
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public float m_health = 100f;
    public float m_runSpeed = 7f;
    public GameObject m_visual;
    protected Rigidbody m_body;
    protected Vector3 m_lastGroundNormal = Vector3.up;
    protected bool m_sliding;
    protected bool m_groundContact;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_body = gameObject.GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        m_visual = new GameObject("Visual");
        m_visual.transform.SetParent(transform, false);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() => s_characters;

    /// <summary>The physics step: find the ground under the feet, then walk.</summary>
    private void FixedUpdate()
    {
        m_groundContact = Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 0.8f, GroundMask, QueryTriggerInteraction.Ignore);
        m_lastGroundNormal = m_groundContact ? hit.normal : Vector3.up;
        UpdateWalking(Time.fixedDeltaTime);
    }

    /// <summary>Moves with the body's velocity, keeps the feet on the ground, and lets ground friction slow it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateWalking(float dt)
    {
        if (m_body == null || m_body.isKinematic)
        {
            return;
        }
        Vector3 next = transform.position + m_body.velocity * dt;
        if (m_groundContact && Physics.Raycast(next + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 4f, GroundMask, QueryTriggerInteraction.Ignore))
        {
            next.y = ground.point.y;
        }
        transform.position = next;
        m_body.velocity *= Mathf.Max(0f, 1f - 5f * dt);
        m_sliding = false;
    }

    private float GetSlideAngle() => 38f;

    private static int GroundMask => LayerMask.GetMask("terrain", "static_solid", "piece", "Default");

    public float GetHealth() => m_health;
    public bool IsPlayer() => this is Player;
    public bool IsDead() => m_health <= 0f;
    /// <summary>
    /// These answers are fixed to false in this stub, unlike the game, where flying, swimming and
    /// being attached follow the character's current state.
    /// </summary>
    public bool IsFlying() => false;
    public bool IsSwimming() => false;
    public bool IsAttached() => false;
    public bool IsOnGround() => m_groundContact;
    public GameObject GetVisual() => m_visual;

    public virtual void Damage(HitData hit) { m_health -= hit.m_damage.GetTotalDamage(); }
}

public class Player : Character
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public long m_playerID;
    public readonly SEMan m_seman = new SEMan();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public long GetPlayerID() => m_playerID;
    public SEMan GetSEMan() => m_seman;
    /// <summary>
    /// Debug flying, god mode and the intro are fixed to false in this stub, unlike the game, where
    /// they follow the player's current state.
    /// </summary>
    public bool IsDebugFlying() => false;
    public bool InGodMode() => false;
    public bool InIntro() => false;

    /// <summary>Sheltered when something built stands within 10 m overhead.</summary>
    public bool InShelter() => Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.up, out RaycastHit _, 10f, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

/// <summary>A standing tree: chop damage wears its health down, and at zero it falls (is removed).</summary>
public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public int m_minToolTier;

    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        m_health -= hit.m_damage.m_chop;
        if (m_health <= 0f)
        {
            Object.Destroy(gameObject);
        }
    }
}

public class Piece : MonoBehaviour
{
}

public class Door : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class Fish : MonoBehaviour
{
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

public class OfferingBowl : MonoBehaviour
{
    public EffectList m_spawnBossStartEffects = new EffectList();
}
