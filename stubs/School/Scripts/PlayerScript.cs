// Stand-in for the school game's script PlayerScript: the school's runner, moved by its CharacterController.
using UnityEngine;
using UnityEngine.AI;

public class PlayerScript : MonoBehaviour
{
    public GameControllerScript gc;
    public CharacterController cc;
    public GameObject jumpRopeScreen;
    public PlaytimeScript playtime;
    public NavMeshAgent gottaSweep;
    public NavMeshAgent firstPrize;
    public Transform firstPrizeTransform;
    public float walkSpeed = 10f;
    public float runSpeed = 16f;
    public float mouseSensitivity = 2f;
    // Height of the transform above the feet.
    public float height = 4f;
    public float sweepingFailsave;
    public float stamina = 100f;
    public float maxStamina = 100f;
    public float staminaRate = 10f;
    public float bootsTime;
    public float guilt;
    public string guiltType;
    public bool gameOver;
    public bool jumpRope;
    public bool sweeping;
    public bool hugging;
    public bool bootsActive;
    public bool isMinecraftMode;

    void Start()
    {
        if (cc == null) cc = GetComponent<CharacterController>();
    }

    void Update()
    {
        if (guilt > 0f) guilt -= Time.deltaTime;
        if (sweepingFailsave > 0f) sweepingFailsave -= Time.deltaTime;
        else { sweeping = false; hugging = false; }
        if (bootsTime > 0f) bootsTime -= Time.deltaTime;
        else bootsActive = false;
        // The block mode moves the player with its own controller.
        if (isMinecraftMode || gameOver || Time.timeScale == 0f || cc == null) return;
        if (gc != null && gc.mouseLocked) transform.Rotate(Vector3.up * Input.GetAxis("Mouse X") * mouseSensitivity);
        Vector3 move = Vector3.zero;
        if (!jumpRope)
        {
            InputManager input = InputManager.Instance;
            if (input.GetActionKey(InputAction.MoveForward)) move += transform.forward;
            if (input.GetActionKey(InputAction.MoveBackward)) move -= transform.forward;
            if (input.GetActionKey(InputAction.MoveRight)) move += transform.right;
            if (input.GetActionKey(InputAction.MoveLeft)) move -= transform.right;
        }
        bool running = InputManager.Instance.GetActionKey(InputAction.Run) && stamina > 0f;
        // Running spends stamina; walking or standing gives it back up to its most.
        if (running && move != Vector3.zero) stamina = Mathf.Max(0f, stamina - staminaRate * Time.deltaTime);
        else if (stamina < maxStamina) stamina = Mathf.Min(maxStamina, stamina + staminaRate * Time.deltaTime);
        if (running && move != Vector3.zero) ResetGuilt("running", 0.1f);
        Vector3 velocity = move.normalized * (running ? runSpeed : walkSpeed);
        if (sweeping && gottaSweep != null && !bootsActive) velocity += gottaSweep.velocity;
        else if (hugging && firstPrize != null && !bootsActive) velocity += firstPrize.velocity;
        cc.Move((velocity + Vector3.down * 20f) * Time.deltaTime);
    }

    // Keeps the larger of the running guilt and the new one.
    public void ResetGuilt(string type, float amount)
    {
        if (amount >= guilt)
        {
            guilt = amount;
            guiltType = type;
        }
    }

    // The big boots: the school's pushers can't move the player for a while.
    public void ActivateBoots()
    {
        bootsActive = true;
        bootsTime = 15f;
    }

    public void ActivateJumpRope()
    {
        if (jumpRopeScreen != null) jumpRopeScreen.SetActive(true);
        jumpRope = true;
    }

    public void DeactivateJumpRope()
    {
        if (jumpRopeScreen != null) jumpRopeScreen.SetActive(false);
        jumpRope = false;
    }

    void OnTriggerEnter(Collider other)
    {
        if (MinecraftNativeNpcClone.PlayerContact(this, other, 0)) return;
        if (other.transform.name == "Baldi" && !gc.debugMode)
        {
            // In the block mode a catch is a hit that a totem can stop.
            if (MinecraftCombat.HandleContact(other)) return;
            gameOver = true;
        }
        else if (other.transform.name == "Playtime" && !jumpRope && playtime != null && playtime.playCool <= 0f)
        {
            ActivateJumpRope();
        }
    }

    void OnTriggerStay(Collider other)
    {
        if (MinecraftNativeNpcClone.PlayerContact(this, other, 1)) return;
        if (other.transform.name == "Gotta Sweep")
        {
            sweeping = true;
            sweepingFailsave = 1f;
        }
        else if (other.transform.name == "1st Prize" && firstPrize != null && firstPrize.velocity.magnitude > 5f)
        {
            hugging = true;
            sweepingFailsave = 1f;
        }
    }

    void OnTriggerExit(Collider other)
    {
        MinecraftNativeNpcClone.PlayerContact(this, other, 2);
    }
}
