/*
 * Runs one appearance of the figure. It snaps to the ground facing the player, plays an emerge
 * clip, then waits idle until the player clicks its child interact box or stays more than 30 units
 * away for over 3 seconds. A click starts the Talk coroutine, which builds a plan of lines and
 * gifts, speaks each line on a timer and spawns gift pickups that LateUpdate pins to the gift
 * points until taken, then calls Leave. Leave plays a submerge clip whose finish event, or an 8
 * second timer, destroys the object, and OnDestroy removes any untaken gift. The state field gates
 * every entry point, and anim must be assigned, as Setup does, before Start subscribes to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace TheFather
{
    public class DEN_TheFather : MonoBehaviour
    {
        public FatherAnimator anim;
        public Transform[] grubPoints;
        public Collider interactCollider;

        /// <summary>
        /// Emerging is the first value, so a new instance starts in it; only Idle accepts clicks,
        /// runs the distance check and can start a talk.
        /// </summary>
        private enum State { Emerging, Idle, Talking, Leaving }
        private State state;
        /// <summary>
        /// Seconds the player has been continuously farther than 30 units while Idle; reset to zero
        /// as soon as they come back within range.
        /// </summary>
        private float awayTimer;

        internal void Setup(FatherAnimator a, Transform[] points)
        {
            anim = a;
            grubPoints = points;

            // The click target is a child, so it moves with him, and it stays disabled until the
            // Emerge clip finishes.
            var go = new GameObject("TheFather_Interact");
            go.transform.SetParent(transform, false);
            // The box is given in unscaled units and multiplied by the configured scale; at scale
            // 2 it measures 7.2 by 12.4 by 7.6 with its centre 6.2 up.
            float s = Plugin.Scale.Value;
            var col = go.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 3.1f, 0.6f) * s;
            col.size = new Vector3(3.6f, 6.2f, 3.8f) * s;
            go.AddComponent<ObjectTagger>().tags = new List<string> { "Button" };
            // FatherClickable finds this component through its parent and forwards clicks to
            // Interact.
            go.AddComponent<FatherClickable>();
            interactCollider = col;
            col.enabled = false;
        }

        private void Awake()
        {
            // Fills in the animator's data only when nothing assigned it, leaving builder-set data
            // alone.
            if (anim != null && anim.Data == null)
            {
                anim.Data = Plugin.Data;
            }
            if (interactCollider != null)
            {
                // Moves the click box onto a layer the player's interact mask includes;
                // InteractLayer computes this once and caches it for all instances.
                interactCollider.gameObject.layer = InteractLayer();
            }
            if (FatherLook.UsedFallback)
            {
                FatherLook.Apply(GetComponentInChildren<SkinnedMeshRenderer>(true), Plugin.Data);
            }
        }

        private void Start()
        {
            SnapToGroundFacingPlayer();
            // OnClipFinished handles the end of Emerge (enable clicks) and Submerge (destroy), so
            // both transitions rely on this subscription.
            anim.ClipFinished += OnClipFinished;
            anim.Play("Emerge");
            // Idle is queued, so the animator starts it at the moment it reports Emerge finished.
            anim.Queue("Idle");
        }

        private void OnClipFinished(string clip)
        {
            // Only an Emerge end while still Emerging moves to Idle; if Leave was called first,
            // clicks stay off.
            if (clip == "Emerge" && state == State.Emerging)
            {
                state = State.Idle;
                if (interactCollider != null)
                {
                    interactCollider.enabled = true;   // only clickable once he's fully up
                }
            }
            else if (clip == "Submerge")
            {
                // If the Submerge event never comes, for example because the clip is missing, the
                // delayed Destroy from Leave still removes the object.
                Destroy(gameObject);
            }
        }

        public bool CanInteract { get { return state == State.Idle; } }

        public void Interact()
        {
            // StartCoroutine runs Talk up to its first yield, which sets Talking, so a second
            // click during the talk is ignored here.
            if (state != State.Idle)
            {
                return;
            }
            StartCoroutine(Talk());
        }

        private void Update()
        {
            if (state != State.Idle)
            {
                return;
            }
            var player = ENT_Player.GetPlayer();
            if (player == null)
            {
                return;
            }
            // A player standing 31 units away at 60 frames per second adds about 1/60 per frame
            // and triggers Leave after roughly 181 frames; stepping inside 30 units restarts the
            // count.
            awayTimer = Vector3.Distance(player.transform.position, transform.position) > 30f
                ? awayTimer + Time.deltaTime : 0f;
            if (awayTimer > 3f)
            {
                Leave();   // nobody came to talk; he leaves
            }
        }

        private IEnumerator Talk()
        {
            // Setting Talking first stops the idle distance check in Update and blocks new clicks
            // for the whole conversation.
            state = State.Talking;
            yield return TurnToPlayer(0.45f);

            TalkPlan plan;
            try
            {
                // Any exception while building the quest plan falls back to the single-line legacy
                // plan, so the talk still happens.
                plan = Plugin.QuestsEnabled.Value ? Quests.BuildPlan() : LegacyPlan();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Quest plan failed: " + e);
                plan = LegacyPlan();
            }

            bool handOut = false;
            // Each line lasts 85% of the configured text time but never under 2.5 seconds: a
            // setting of 4 gives 3.4 seconds, while a setting of 2 gives 1.7, which is raised to
            // 2.5.
            float lineTime = Mathf.Max(2.5f, Plugin.TextTime.Value * 0.85f);
            for (int i = 0; i < plan.Lines.Count; i++)
            {
                // On the gift line the hand animation starts, the line is spoken 0.35 seconds in
                // and the gifts appear 0.3 seconds later. The remaining wait is cut by 0.3, so
                // this line takes 0.35 plus lineTime in total.
                if (plan.Gifts.Count > 0 && i == plan.GiftLine && !handOut)
                {
                    handOut = true;
                    anim.Play("OfferHand", 0.25f);
                    anim.Queue("OfferHand_Hold");
                    yield return new WaitForSeconds(0.35f);
                    FatherVoice.Say(plan.Lines[i]);
                    yield return new WaitForSeconds(0.3f);
                    SpawnGifts(plan.Gifts, plan.GiftIsBuddy);
                    yield return new WaitForSeconds(lineTime - 0.3f);
                    continue;
                }
                FatherVoice.Say(plan.Lines[i]);
                // The reward is granted as its line is spoken, before that line's wait.
                if (i == plan.RewardLine)
                {
                    Quests.GrantReward(plan.Reward);
                }
                yield return new WaitForSeconds(lineTime);
            }

            // handOut is true whenever gifts were offered, even if every spawn failed and held is
            // empty.
            if (handOut)
            {
                float away = 0f, t = 0f;
                // Waits until every spawned gift is taken, 40 seconds pass, or the player stays
                // beyond 14 units for over 4 continuous seconds; with nothing in held the loop is
                // skipped.
                while (held.Count > 0 && !held.All(h => h.taken) && t < 40f)
                {
                    var player = ENT_Player.GetPlayer();
                    away = player != null && Vector3.Distance(player.transform.position, transform.position) > 14f
                        ? away + Time.deltaTime : 0f;
                    if (away > 4f)
                    {
                        break; // the player walked off; untaken gifts are removed below
                    }
                    t += Time.deltaTime;
                    yield return null;
                }
                yield return new WaitForSeconds(1f);
                // Checked before held is cleared; true when the gift recorded as the buddy item
                // was left behind.
                bool buddyLost = held.Any(h => !h.taken && h.item == Quests.BuddyItem);
                foreach (var h in held.Where(h => !h.taken && h.drop != null))
                {
                    Destroy(h.drop.gameObject);
                }
                // Clearing here leaves nothing for OnDestroy to remove.
                held.Clear();
                Quests.OnGiftsLeft(buddyLost);
                // Crossfades out of the held hand pose back to Idle before leaving.
                anim.Play("Idle", 0.9f);
                yield return new WaitForSeconds(1.1f);
            }
            else
            {
                yield return new WaitForSeconds(0.6f);
            }
            Leave();
        }

        private TalkPlan LegacyPlan()
        {
            // Legacy plan: one configured line that is also the gift line, plus up to three grub
            // gifts. A grub count of 5 is clamped to 3, and a negative count gives none. If
            // Gifts.Grub() returns null, the plan has no gifts and no hand-out happens.
            var plan = new TalkPlan();
            plan.Lines.Add(Plugin.Line.Value);
            plan.GiftLine = 0;
            var grub = Gifts.Grub();
            if (grub != null)
            {
                for (int i = 0; i < Mathf.Clamp(Plugin.GrubCount.Value, 0, 3); i++)
                {
                    plan.Gifts.Add(grub);
                }
            }
            return plan;
        }

        public void Leave()
        {
            // Repeat calls are ignored, so Update, Talk and outside callers can all call this
            // without replaying Submerge.
            if (state == State.Leaving)
            {
                return;
            }
            state = State.Leaving;
            if (interactCollider != null)
            {
                interactCollider.enabled = false;
            }
            anim.Play("Submerge", 0.35f);
            // Destroys after 8 seconds unless Submerge's finish event destroys it sooner.
            Destroy(gameObject, 8f);
        }

        /// <summary>
        /// Gifts spawned by the current talk; shared by SpawnGifts, OnTaken, LateUpdate, Talk's
        /// wait loop and OnDestroy.
        /// </summary>
        private readonly List<Held> held = new List<Held>();

        /// <summary>
        /// One spawned gift and what it needs until taken: its pin point, a fixed yaw offset and
        /// the behaviours paused on it.
        /// </summary>
        private class Held
        {
            public Item item;
            public Item_Object drop;
            public Transform point;
            public float yaw;
            public bool taken;
            public Behaviour[] paused;
        }

        /// <summary>Spawns real pickups at the gift points, kept frozen in place until the player takes them.</summary>
        private void SpawnGifts(List<Item_Object> prefabs, bool buddy)
        {
            // Spawns at most as many gifts as there are gift points; a null prefab leaves its
            // point empty rather than shifting later gifts down.
            for (int i = 0; i < prefabs.Count && i < grubPoints.Length; i++)
            {
                var prefab = prefabs[i];
                if (prefab == null)
                {
                    continue;
                }
                // Each gift has its own try, so one failed spawn does not stop the rest.
                try
                {
                    var fresh = prefab.itemData.GetClone(null, false);
                    var drop = fresh.GetDropObject(true);
                    var go = drop.gameObject;
                    go.transform.SetParent(null, true);
                    go.transform.position = grubPoints[i].position;
                    go.SetActive(true);
                    var rb = go.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        // Kinematic with zero velocity so physics does not carry it off;
                        // LateUpdate re-pins it every frame anyway.
                        rb.isKinematic = true;
                        rb.linearVelocity = Vector3.zero;
                    }
                    drop.canPickup = true;

                    // Pause the item's own behaviours so it stays put until it is taken.
                    var denizens = go.GetComponents<Denizen>().Where(d => d.enabled && d.GetComponent<DEN_SlugGrub>() == null);
                    // Every denizen here sits on the same GameObject, so the DEN_SlugGrub check is
                    // all-or-nothing. A drop carrying DEN_SlugGrub keeps every denizen running,
                    // while any other drop has each enabled denizen disabled and recorded for
                    // OnTaken to restore.
                    var paused = denizens.Cast<Behaviour>().ToArray();
                    foreach (var b in paused)
                    {
                        b.enabled = false;
                    }
                    // A random offset from 0 to 360 degrees gives each gift its own facing
                    // relative to him.
                    var h = new Held { item = fresh, drop = drop, point = grubPoints[i], yaw = UnityEngine.Random.Range(0f, 360f), paused = paused };
                    // The lambda captures this gift's record; OnTaken ignores repeat calls, since
                    // LateUpdate may also report the same gift.
                    fresh._OnPickupAction += _ => OnTaken(h);
                    held.Add(h);

                    // Only the first gift spawned during the Buddy quest, while no buddy item is
                    // recorded, becomes the buddy item.
                    if (buddy && Quests.Current == Quests.Q.Buddy && Quests.BuddyItem == null)
                    {
                        Quests.BuddyItem = fresh;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Gift spawn failed: " + e.Message);
                }
            }
        }

        private void OnTaken(Held h)
        {
            // The pickup callback and LateUpdate can both report the same gift, so only the first
            // call does anything.
            if (h.taken)
            {
                return;
            }
            h.taken = true;
            if (h.paused != null)
            {
                // Null entries are skipped in case a paused behaviour has since been destroyed.
                foreach (var b in h.paused)
                {
                    if (b != null)
                    {
                        b.enabled = true;
                    }
                }
            }
            var rb = h.drop != null ? h.drop.GetComponent<Rigidbody>() : null;
            if (rb != null)
            {
                rb.isKinematic = false;
            }
        }

        private void LateUpdate()
        {
            for (int i = 0; i < held.Count; i++)
            {
                var h = held[i];
                if (h.taken)
                {
                    continue;
                }
                // A destroyed, deactivated or bagged gift counts as taken, which restores its
                // paused behaviours and ends the pinning.
                if (h.drop == null || !h.drop.gameObject.activeInHierarchy || h.item.inBag)
                {
                    OnTaken(h);
                    continue;
                }
                var t = h.drop.transform;
                // LateUpdate runs after Update, so this overrides any movement from that frame;
                // the rotation follows his current yaw plus the gift's offset, so gifts turn with
                // him.
                t.position = h.point.position;
                t.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + h.yaw, 0f);
            }
        }

        private void OnDestroy()
        {
            foreach (var h in held.Where(h => !h.taken && h.drop != null))
            {
                Destroy(h.drop.gameObject);   // untaken gifts go with him
            }
            // Clears the shared reference only if it still points to this instance, leaving any
            // other one in place.
            if (Quests.ActiveFather == this)
            {
                Quests.ActiveFather = null;
            }
        }

        /// <summary>Places him on the nearest non-trigger collider below that isn't his own, facing the player.</summary>
        private void SnapToGroundFacingPlayer()
        {
            // Casts from 1.5 units above him down 12 units, covering 1.5 above to 10.5 below, and
            // ignores triggers; RaycastAll hits are unsorted, so they are ordered to take the
            // nearest.
            var hits = Physics.RaycastAll(transform.position + Vector3.up * 1.5f, Vector3.down, 12f, ~0, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits.OrderBy(h => h.distance))
            {
                // Skips his own colliders; if nothing else is hit, the position is left unchanged.
                if (!hit.collider.transform.IsChildOf(transform))
                {
                    transform.position = hit.point;
                    break;
                }
            }
            transform.rotation = Quaternion.Euler(0f, YawToPlayer(), 0f);
        }

        private float YawToPlayer()
        {
            var player = ENT_Player.GetPlayer();
            if (player == null)
            {
                return transform.eulerAngles.y;
            }
            var d = player.transform.position - transform.position;
            d.y = 0f;
            // Only the horizontal offset counts; within 0.1 units horizontally the direction is
            // unusable, so the current yaw is kept.
            return d.sqrMagnitude < 0.01f ? transform.eulerAngles.y : Quaternion.LookRotation(d).eulerAngles.y;
        }

        private IEnumerator TurnToPlayer(float time)
        {
            float from = transform.eulerAngles.y;
            float to = YawToPlayer();
            // Turns under 8 degrees are skipped.
            if (Mathf.Abs(Mathf.DeltaAngle(from, to)) < 8f)
            {
                yield break;
            }
            for (float t = 0f; t < time; t += Time.deltaTime)
            {
                // LerpAngle takes the short way round, so from 350 to 10 degrees it turns 20
                // degrees, not 340, eased by SmoothStep.
                transform.rotation = Quaternion.Euler(0f, Mathf.LerpAngle(from, to, Mathf.SmoothStep(0f, 1f, t / time)), 0f);
                yield return null;
            }
            // The loop ends before t reaches time, so the exact final yaw is set here.
            transform.rotation = Quaternion.Euler(0f, to, 0f);
        }

        /// <summary>
        /// InteractLayer's cached result for all instances; -1 means not yet computed.
        /// </summary>
        private static int layer = -1;

        /// <summary>A layer the player's interact raycast scans: borrows the layer of a loaded button
        /// if one matches the mask, else any non-player layer in the mask, else Default.</summary>
        private static int InteractLayer()
        {
            if (layer >= 0)
            {
                return layer;
            }
            // Set to Default before the search, so even after an exception the answer is cached
            // and never retried.
            layer = 0;
            try
            {
                var player = ENT_Player.GetPlayer();
                // Without a player, every layer counts as scanned.
                int mask = player != null ? player.interactMask.value : ~0;
                var btn = Resources.FindObjectsOfTypeAll<CL_Button>()
                    .FirstOrDefault(b => b != null && (mask & (1 << b.gameObject.layer)) != 0);
                if (btn != null)
                {
                    layer = btn.gameObject.layer;
                }
                else if ((mask & 1) == 0)
                {
                    // Reached when no button is on a scanned layer and the mask excludes Default;
                    // picks the lowest scanned layer not named Player. A mask of layers 8 and 9
                    // gives 8 unless layer 8 is named Player.
                    for (int i = 0; i < 32; i++)
                    {
                        if ((mask & (1 << i)) != 0 && LayerMask.LayerToName(i) != "Player")
                        {
                            layer = i;
                            break;
                        }
                    }
                }
            }
            catch { }
            return layer;
        }
    }

    public class FatherClickable : MonoBehaviour, Clickable
    {
        private DEN_TheFather father;
        private ObjectTagger tagger;

        private void Awake()
        {
            // The parent lookup works because Setup places this object under the figure; without a
            // parent figure, clicks do nothing and CanInteract is false.
            father = GetComponentInParent<DEN_TheFather>();
            tagger = GetComponent<ObjectTagger>();
        }

        public void Interact(Clickable.InteractionInfo info)
        {
            if (father != null)
            {
                father.Interact();
            }
        }

        public bool CanInteract(Interaction info)
        {
            return father != null && father.CanInteract;
        }

        public ObjectTagger GetTagger() { return tagger; }
        public GameObject GetGameObject() { return gameObject; }
        public Sprite GetSprite() { return null; }
    }
}
