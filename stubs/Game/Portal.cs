// Stand-in for the game (portals, pieces, items, containers, carts), written for this project's tests; it is not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TeleportWorld : MonoBehaviour, TextReceiver
{
    public float m_activationRange = 5f;
    [SerializeField] private float m_exitDistance = 1f;
    [SerializeField] private bool m_allowAllItems = false;
    public MeshRenderer m_model;
    public Color m_colorUnconnected = Color.black;
    public Color m_colorTargetfound = new Color(3f, 1.44f, 0f, 1f);
    public GameObject m_target_found;
    public ZNetView m_nview;
    private bool m_hadTarget;
    private bool m_shown;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) enabled = false;
    }

    // The effect and the frame glow show while the portal is paired.
    private void Update()
    {
        bool found = TargetFound();
        if (m_shown && found == m_hadTarget) return;
        m_shown = true;
        m_hadTarget = found;
        if (m_target_found != null) m_target_found.SetActive(found);
        if (m_model != null) m_model.material.SetColor("_EmissionColor", found ? m_colorTargetfound : m_colorUnconnected);
    }

    public bool TargetFound() => GetTarget() != null;

    private ZDO GetTarget() => m_nview != null && m_nview.IsValid()
        ? ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal))
        : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string status = TargetFound() ? "$piece_portal_connected" : "$piece_portal_unconnected";
        return Localization.instance.Localize("$piece_portal $piece_portal_tag:\"" + GetText() + "\"  [" + status
            + "]\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        // No access check is made; the game refuses a player without access to the ward that
        // covers the portal and shows a no-access message.
        if (hold) return false;
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("tag", "") : "";

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tag", text);
    }

    // The game's own use: refuses a non-teleportable inventory, then goes to the paired portal's exit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        ZDO target = GetTarget();
        if (target == null) return;
        if (!m_allowAllItems && !player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        Quaternion rotation = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up, rotation, true);
    }
}

public class TeleportWorldTrigger : MonoBehaviour
{
    public TeleportWorld m_teleportWorld;

    private void Awake()
    {
        if (m_teleportWorld == null) m_teleportWorld = GetComponentInParent<TeleportWorld>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider colliderIn)
    {
        Player player = colliderIn.GetComponentInParent<Player>();
        if (player == null || Player.m_localPlayer != player) return;
        m_teleportWorld.Teleport(player);
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public bool m_allowedInDungeons;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong("creator", 0L);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator() => m_creator;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }
    public MaterialType m_materialType;
    public float m_health = 100f;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public bool m_teleportable = true;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;

    /// <summary>
    /// Width and height are not kept, so this inventory has no size limit; the game's inventory is
    /// a grid of that size and refuses items once it is full.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    // Adds a stack of the item prefab of that name (null when there is no such item).
    public ItemDrop.ItemData AddItem(string name, int stack, int quality = 1, int variant = 0, long crafterID = 0L, string crafterName = "", bool pickedUp = false)
    {
        // quality, variant, crafterID, crafterName and pickedUp are not read, so the item keeps
        // the prefab's values; the game stores them on the new item.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = stack;
        item.m_dropPrefab = prefab;
        // Each call adds a separate entry, and the stack is not capped at m_maxStackSize; the game
        // first fills existing stacks of the same item up to that size.
        m_inventory.Add(item);
        return item;
    }

    public void RemoveAll() => m_inventory.Clear();
    public bool IsTeleportable() => m_inventory.TrueForAll(item => item.m_shared.m_teleportable);
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, null, 6, 3);
}

// A cart: a joint on the cart holds the body of what pulls it. The puller drags the cart to stay
// m_pullDistance behind; the joint breaks when the puller teleports or gets past m_detachDistance.
public class Vagon : MonoBehaviour
{
    public float m_pullDistance = 2f;
    public float m_detachDistance = 50f;
    private Rigidbody m_body;
    private ConfigurableJoint m_attachJoin;
    private Rigidbody m_attachedObject;

    private void Awake() { m_body = GetComponent<Rigidbody>(); }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (IsAttached(character)) Detach();
        else AttachTo(character.gameObject);
        return true;
    }

    public bool IsAttached() => m_attachJoin != null && m_attachedObject != null;
    public bool IsAttached(Character character) => IsAttached() && m_attachedObject.gameObject == character.gameObject;

    private void AttachTo(GameObject go)
    {
        Detach();
        m_attachedObject = go.GetComponent<Rigidbody>();
        m_attachJoin = gameObject.AddComponent<ConfigurableJoint>();
        m_attachJoin.connectedBody = m_attachedObject;
    }

    private void Detach()
    {
        if (m_attachJoin != null) Destroy(m_attachJoin);
        m_attachJoin = null;
        m_attachedObject = null;
    }

    private void Update()
    {
        if (!IsAttached()) return;
        Vector3 toPuller = m_attachedObject.transform.position - transform.position;
        toPuller.y = 0f;
        float distance = toPuller.magnitude;
        Player player = m_attachedObject.GetComponent<Player>();
        if (distance > m_detachDistance || (player != null && player.IsTeleporting())) { Detach(); return; }
        if (distance <= m_pullDistance) return;
        Vector3 position = transform.position + toPuller / distance * (distance - m_pullDistance);
        transform.position = position;
        if (m_body != null) m_body.position = position;
    }
}
