// Stand-in for the school game's script UIController: the old title menu's UI driver, which the project's menu switches off.
using UnityEngine;

public class UIController : MonoBehaviour
{
}
