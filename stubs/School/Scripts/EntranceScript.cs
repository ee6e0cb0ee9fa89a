// Stand-in for the school game's script EntranceScript: marks the school's entrance (its walls are not school floor).
using UnityEngine;

public class EntranceScript : MonoBehaviour
{
}
