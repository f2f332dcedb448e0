// Stand-in for Valheim's Character, Humanoid and Player (the local player: pack, head, use and hover), Hoverable, Interactable and LookAt.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Character : MonoBehaviour
{
    public Transform m_head;

    protected virtual void Awake() {
        if (m_head == null) m_head = FindChild(transform, "Head");
    }

    private static Transform FindChild(Transform t, string name) {
        for (int i = 0; i < t.childCount; i++) {
            Transform c = t.GetChild(i);
            if (c.name == name) return c;
            Transform deeper = FindChild(c, name);
            if (deeper != null) return deeper;
        }
        return null;
    }

    public Vector3 GetHeadPoint() { return m_head != null ? m_head.position : transform.position; }

    // Nothing deals damage here, so no one dies
    public virtual bool IsDead() { return false; }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake() {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() { return m_inventory; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public float m_maxInteractDistance = 5f;

    protected override void Awake() {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy() {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange) {
        Player best = null;
        float bestD = float.MaxValue;
        foreach (Player p in s_players) {
            if (p == null) continue;
            float d = Vector3.Distance(p.transform.position, point);
            if (d <= maxRange && d < bestD) { best = p; bestD = d; }
        }
        return best;
    }

    // What the game's input checks allow: no other screen has the keys
    public bool TakeInput() {
        return !StoreGui.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && !Console.IsVisible();
    }

    // The nearest object within reach with a Hoverable or Interactable on it (the game's m_hovering)
    public GameObject GetHoverObject() {
        GameObject best = null;
        float bestD = m_maxInteractDistance;
        foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)) {
            if (!(mb is Hoverable) && !(mb is Interactable)) continue;
            if (mb.gameObject == gameObject) continue;
            float d = Vector3.Distance(mb.transform.position, transform.position);
            if (d <= bestD) { best = mb.gameObject; bestD = d; }
        }
        return best;
    }

    private static T Find<T>(GameObject go) where T : class {
        foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>()) if (mb is T t) return t;
        return null;
    }

    // The hover line as the HUD shows it, rich-text tags dropped; "" when nothing is in reach
    public string HoverText() {
        GameObject go = GetHoverObject();
        Hoverable h = go != null ? Find<Hoverable>(go) : null;
        return h == null ? "" : Regex.Replace(h.GetHoverText() ?? "", "</?(color|b|i|size)[^>]*>", "");
    }

    // Use (E) this frame: the hovered Interactable, alt while AltPlace is held
    private void Update() {
        if (this != m_localPlayer || !ZInput.GetButtonDown("Use") || !TakeInput()) return;
        GameObject go = GetHoverObject();
        Interactable i = go != null ? Find<Interactable>(go) : null;
        if (i != null) i.Interact(this, false, ZInput.GetButton("AltPlace"));
    }
}

// The game's head turn: its weight moves in the animator's IK pass, which the stand-in does not run
public class LookAt : MonoBehaviour
{
    private bool m_lookAt;
    private float m_weight;

    public void SetLoockAtTarget(Vector3 target) { m_lookAt = true; }
    public void ResetTarget() { m_lookAt = false; }
}
