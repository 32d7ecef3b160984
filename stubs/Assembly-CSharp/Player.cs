// Stand-in for the game's player: its hands and their interactions, its camera and movement, and
// the things a hand can hold.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Anything a hand can take hold of or use.</summary>
public class Clickable : MonoBehaviour
{
}

public class CL_HoldButton : Clickable
{
    public List<ENT_Player.Hand> hands = new List<ENT_Player.Hand>();
}

public class CL_HoldLever : CL_HoldButton
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public class HandItem : MonoBehaviour
{
    public ENT_Player.Hand hand;
}

public class ENT_Player : MonoBehaviour
{
    public static ENT_Player playerObject;

    public Hand[] hands = { new Hand { id = 0 }, new Hand { id = 1 } };
    public Camera cam;
    public Transform camTransform;
    public CharacterController cCon;
    public int jumpMask = -1;
    public int inventoryItemMask = -1;
    public bool hasHit;
    public Vector3 hitNormal;
    public Vector3 climbDir;
    public int extraJumpsRemaining;
    public int temporaryExtraJumpsRemaining;
    public float standingHeight = 1.7f;
    public float crouchHeight = 1f;
    public float holdDistance = 1.5f;
    public float interactDistance = 1.2f;
    public bool grounded = true;

    public enum InteractType
    {
        NONE,
        HOLD_ONE,
        SECONDARY_HOLD,
        HOLD_TWO,
        BOTH_HANDS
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

    public bool IsGrounded(bool strict = false) => grounded;

    public void StopInteraction(int hand, string reason = "", bool force = false)
    {
        Hand h = hands[hand];
        h.interactState = InteractType.NONE;
        h.currentInteract = null;
        h.holdTime = 0f;
    }
}
