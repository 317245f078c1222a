// Stand-in for the game's entities: the player and the interact ray, denizens (the Mother, grubs,
// barnacles), kills, and the clickable objects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Damageable
{
    public class DamageInfo { }
}

public class GameEntity : MonoBehaviour
{
    public bool dead;
    public string entityPrefabID = "";
    public string objectType = "";

    /// <summary>Not overridden anywhere, and kept from inlining, so a Harmony hook sees every kill.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kill(string deathType, Damageable.DamageInfo info)
    {
        dead = true;
    }
}

public class Denizen : GameEntity
{
    /// <summary>Takes an item, and its pickup out of the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void GrabItem(Item item)
    {
        var drop = item.GetDropObject(false);
        if (drop != null) Destroy(drop.gameObject);
    }
}

public class DEN_SlugGrub : Denizen { }
public class DEN_Barnacle : Denizen { }
public class DEN_Barnacle_Zombie : Denizen { }

public class DEN_Mother : Denizen
{
    public static DEN_Mother instance;
    public UT_PsychicCommunicator psychicCommunicator;

    void Awake() { instance = this; }

    /// <summary>Kept from inlining, so a Harmony hook sees every grab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GrabItem(Item item)
    {
        base.GrabItem(item);
        Debug.Log("The Mother grabs the " + item.itemName + ".");
    }
}

public class ENT_Player : GameEntity
{
    static ENT_Player player;
    public Camera cam;
    public LayerMask interactMask;
    public float reach = 6f;
    public readonly List<Perk> perks = new List<Perk>();

    void Awake() { player = this; }

    public static ENT_Player GetPlayer() { return player; }

    /// <summary>The interact ray from the camera; false when nothing clickable answers.</summary>
    public bool Interact()
    {
        var t = cam.transform;
        if (!Physics.Raycast(t.position, t.forward, out RaycastHit hit, reach, interactMask, QueryTriggerInteraction.Collide)) return false;
        var c = hit.collider.GetComponent<Clickable>();
        if (c == null || !c.CanInteract(new Interaction())) return false;
        c.Interact(new Clickable.InteractionInfo());
        return true;
    }
}

public class Perk : ScriptableObject
{
    public string title = "";
}

public interface Clickable
{
    public class InteractionInfo { }

    void Interact(InteractionInfo info);
    bool CanInteract(Interaction info);
}

public class Interaction { }
public class CL_Button : MonoBehaviour { }

public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();
}
