// Stand-in for the game (characters, the player, tamed animals), written for this project's tests; it is not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed", false);
    public void SetTamed(bool tamed) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tamed", tamed); }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    // Stand-in: a teleport ends once this much game time has passed (5 frames of 0.02 s).
    private const float TeleportSeconds = 0.1f;
    internal PieceTable m_buildPieces;
    private readonly List<Piece> m_availablePieces = new List<Piece>();
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", "...") : "...";
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", 0L) : 0L;
    public bool IsTeleportable() => m_inventory == null || m_inventory.IsTeleportable();
    public bool IsTeleporting() => m_teleporting;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool fixedSize = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, fixedSize);
    }

    /// <summary>
    /// distantTeleport is not read, and every teleport takes the same short wait; the game keeps
    /// the flag and, for a distant teleport, waits for the target area to load before it places the
    /// player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    private void Update()
    {
        if (!m_teleporting) return;
        m_teleportTimer += Time.deltaTime;
        if (m_teleportTimer < TeleportSeconds) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.position = m_teleportTargetPos;
            body.linearVelocity = Vector3.zero;
        }
        m_teleporting = false;
    }

    // The pieces of the current build table that can be placed now (enabled ones).
    public void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (m_buildPieces == null) return;
        foreach (GameObject prefab in m_buildPieces.m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled) m_availablePieces.Add(piece);
        }
    }

    public List<Piece> GetBuildPieces() => m_availablePieces;
}

// Follows its target, keeping within 3 m of it at up to 7 m/s; a follow of a player is kept on
// the ZDO as "follow" = the player's name.
public class MonsterAI : MonoBehaviour
{
    private const float FollowDistance = 3f;
    private const float Speed = 7f;
    private GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        Player player = go != null ? go.GetComponent<Player>() : null;
        view.GetZDO().Set("follow", player != null ? player.GetPlayerName() : "");
    }

    private void Update()
    {
        if (m_follow == null) return;
        Vector3 toTarget = m_follow.transform.position - transform.position;
        toTarget.y = 0f;
        float distance = toTarget.magnitude;
        if (distance <= FollowDistance) return;
        transform.position += toTarget / distance * Mathf.Min(distance - FollowDistance, Speed * Time.deltaTime);
    }
}
