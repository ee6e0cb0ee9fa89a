// Stand-in for the school game's script MenuController: the old title menu's controller, which the project's menu switches off.
using UnityEngine;

public class MenuController : MonoBehaviour
{
}
