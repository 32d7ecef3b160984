// Stand-in for the game's player: its hands and their interactions through the camera's ray, its
// look and movement, and the things a hand can hold.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Anything a hand can take hold of or use.</summary>
public class Clickable : MonoBehaviour
{
}

/// <summary>A hold the player hangs from; it shimmers while the game's extra shimmer is on.</summary>
public class CL_Handhold : Clickable
{
    private static readonly int ShimmerId = Shader.PropertyToID("_Shimmer");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Material material = GetComponent<Renderer>()?.sharedMaterial;
        if (material != null && material.HasProperty(ShimmerId))
            material.SetFloat(ShimmerId, SettingsManager.settings.extraHandholdShimmer ? 1f : 0f);
    }
}

public class CL_HoldButton : Clickable
{
    public List<ENT_Player.Hand> hands = new List<ENT_Player.Hand>();
}

/// <summary>A lever that points where the player's camera looks while a hand holds it.</summary>
public class CL_HoldLever : CL_HoldButton
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        ENT_Player player = ENT_Player.playerObject;
        if (hands.Count > 0 && player != null)
            transform.rotation = Quaternion.LookRotation(player.camTransform.forward);
    }
}

/// <summary>An item as a hand holds it.</summary>
public class HandItem : MonoBehaviour
{
    public ENT_Player.Hand hand;
    public Item item;
}

public class ENT_Player : MonoBehaviour
{
    public static ENT_Player playerObject;

    private static readonly string[] GrabButtons = { "VRGrabLeft", "VRGrabRight" };
    private static readonly string[] DropButtons = { "VRDropLeft", "VRDropRight" };

    public Hand[] hands = { new Hand { id = 0 }, new Hand { id = 1 } };
    public Camera cam;
    public Transform camTransform;
    public CharacterController cCon;
    public int jumpMask = -1;
    public int interactMask = -1;
    public int inventoryItemMask = -1;
    public bool hasHit;
    public Vector3 hitNormal;
    public Vector3 climbDir = Vector3.up;
    public int extraJumpsRemaining;
    public int temporaryExtraJumpsRemaining;
    public float standingHeight = 1.7f;
    public float crouchHeight = 1f;
    public float holdDistance = 1.5f;
    public float interactDistance = 1.2f;
    public float moveSpeed = 4f;
    public float climbSpeed = 2f;
    public float jumpSpeed = 5f;
    public float lookSpeed = 120f;
    public bool crouching;

    private const float Gravity = 15f;
    private float verticalSpeed;

    /// <summary>A Jump press seen in a frame, kept until the next physics step.</summary>
    private bool jumpPressed;

    public enum InteractType
    {
        NONE,
        HOLD_ONE,
        SECONDARY_HOLD,
        HOLD_TWO,
        BOTH_HANDS,
        CARRY
    }

    public class Hand
    {
        public int id;
        public InteractType interactState;
        public Clickable currentInteract;
        public float holdTime;
        public HandItem handItem;

        /// <summary>The first-person hand model, under the player's camera.</summary>
        public Transform handModel;

        public HandItem GetHandItem() => handItem;
    }

    private void Awake()
    {
        playerObject = this;
    }

    public float GetBaseInteractDistance() => interactDistance;

    public float GetInteractDistance(int hand) => GetBaseInteractDistance();

    /// <summary>Standing on the floor of the level, at height zero.</summary>
    public bool IsGrounded(bool strict = false) => transform.position.y <= 0.001f && verticalSpeed <= 0f;

    public bool IsHanging()
    {
        foreach (Hand hand in hands)
        {
            if (hand.interactState == InteractType.HOLD_ONE || hand.interactState == InteractType.SECONDARY_HOLD || hand.interactState == InteractType.HOLD_TWO)
                return true;
        }
        return false;
    }

    public void StopInteraction(int hand, string reason = "", bool force = false)
    {
        Hand h = hands[hand];
        if (h.currentInteract is CL_HoldButton button)
            button.hands.Remove(h);
        h.interactState = InteractType.NONE;
        h.currentInteract = null;
        h.holdTime = 0f;
    }

    /// <summary>Reads this frame's input: look, crouch, a jump press, the hand swap, then each hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        InputManager input = InputManager.instance;
        if (input == null)
            return;
        Vector2 look = InputManager.GetVector("Look").vector;
        transform.rotation = Quaternion.AngleAxis(look.x * lookSpeed * Time.deltaTime, Vector3.up) * transform.rotation;
        crouching = InputManager.GetButton("Crouch").Pressed;
        jumpPressed |= InputManager.GetButton("Jump").Down;
        if (InputManager.GetButton("Hand-Swap").Down)
            SwapHands();
        for (int i = 0; i < hands.Length; i++)
            HandInteraction(i);
    }

    /// <summary>
    /// One hand's interaction: a grab press takes what the camera's ray hits within the hand's
    /// interact distance; a grab release lets go; a drop press drops the held item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandInteraction(int hand)
    {
        Hand h = hands[hand];
        InputManager.ButtonInput grab = InputManager.GetButton(GrabButtons[hand]);
        if (InputManager.GetButton(DropButtons[hand]).Down && h.handItem != null)
        {
            DropItem(hand);
        }

        // A held item points where the camera looks.
        if (h.handItem != null)
            h.handItem.transform.rotation = camTransform.rotation;

        if (h.currentInteract != null)
        {
            if (grab.Up)
                StopInteraction(hand);
            else
                h.holdTime += Time.deltaTime;
            // A carried prop sits at the hold distance in front of the camera.
            if (h.interactState == InteractType.CARRY && h.currentInteract != null)
                h.currentInteract.transform.position = camTransform.position + camTransform.forward * holdDistance;
            return;
        }

        // With the bag open the ray picks among the bag's items.
        bool bagOpen = Inventory.instance != null && Inventory.instance.showingInventory;
        hasHit = Physics.Raycast(camTransform.position, camTransform.forward, out RaycastHit hit, GetInteractDistance(hand),
            bagOpen ? inventoryItemMask : interactMask);
        if (!hasHit)
            return;
        hitNormal = hit.normal;
        Clickable target = hit.collider.GetComponentInParent<Clickable>();
        if (target == null || !grab.Down)
            return;
        if (target is Item_Object itemObject)
        {
            if (h.handItem == null)
                TakeItem(hand, itemObject);
            return;
        }
        h.currentInteract = target;
        h.holdTime = 0f;
        if (target.GetComponent<Rigidbody>() != null)
            h.interactState = InteractType.CARRY;
        else
            h.interactState = hands[1 - hand].currentInteract == target ? InteractType.HOLD_TWO
                : hands[1 - hand].currentInteract != null ? InteractType.SECONDARY_HOLD : InteractType.HOLD_ONE;
        if (target is CL_HoldButton button)
            button.hands.Add(h);
    }

    private void TakeItem(int hand, Item_Object itemObject)
    {
        itemObject.gameObject.SetActive(false);
        GiveItem(hand, itemObject.item);
    }

    /// <summary>Puts an item in a hand.</summary>
    public void GiveItem(int hand, Item item)
    {
        var held = new GameObject(item.itemName).AddComponent<HandItem>();
        held.transform.SetParent(camTransform, false);
        held.hand = hands[hand];
        held.item = item;
        hands[hand].handItem = held;
        if (Inventory.instance != null)
            Inventory.instance.itemHands[hand].currentItem = item;
    }

    private void DropItem(int hand)
    {
        Vector3 position = hands[hand].handItem.transform.position;
        Item item = ReleaseItem(hand);
        Item_Object world = item.GetDropObject(true);
        world.transform.position = position;
        world.gameObject.SetActive(true);
    }

    /// <summary>Empties a hand, returning the item it held.</summary>
    public Item ReleaseItem(int hand)
    {
        HandItem held = hands[hand].handItem;
        hands[hand].handItem = null;
        if (Inventory.instance != null)
            Inventory.instance.itemHands[hand].currentItem = null;
        Destroy(held.gameObject);
        return held.item;
    }

    private void SwapHands()
    {
        (hands[0].handItem, hands[1].handItem) = (hands[1].handItem, hands[0].handItem);
        for (int i = 0; i < hands.Length; i++)
        {
            if (hands[i].handItem != null)
                hands[i].handItem.hand = hands[i];
            if (Inventory.instance != null)
                Inventory.instance.itemHands[i].currentItem = hands[i].handItem?.item;
        }
    }

    /// <summary>
    /// Movement along the camera's view: climbing while a hand hangs on, walking on the floor
    /// otherwise, with jumps and gravity.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (InputManager.instance == null)
            return;
        Vector2 move = InputManager.GetVector("Move").vector;
        Vector3 velocity;
        if (IsHanging())
        {
            velocity = (camTransform.forward * move.y + camTransform.right * move.x) * climbSpeed;
            verticalSpeed = 0f;
        }
        else
        {
            Vector3 forward = Flat(camTransform.forward);
            Vector3 right = Flat(camTransform.right);
            velocity = (forward * move.y + right * move.x) * moveSpeed;
            if (!IsGrounded())
                verticalSpeed -= Gravity * Time.fixedDeltaTime;
            velocity.y = verticalSpeed;
        }
        // A jump leaves the floor, or lets go of the wall and leaps off it.
        bool jump = jumpPressed || InputManager.GetButton("Jump").Down;
        jumpPressed = false;
        if (jump && (IsGrounded() || IsHanging()))
        {
            for (int i = 0; i < hands.Length; i++)
            {
                if (hands[i].currentInteract != null)
                    StopInteraction(i);
            }
            verticalSpeed = jumpSpeed;
            velocity.y = verticalSpeed;
        }
        Vector3 next = transform.position + velocity * Time.fixedDeltaTime;
        if (next.y < 0f && !IsHanging())
        {
            next.y = 0f;
            verticalSpeed = 0f;
        }
        transform.position = next;
        if (cCon != null)
            cCon.velocity = velocity;
    }

    private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).normalized;
}
