// Stand-in for the school game's script MathGameScript: the learning game; three sums answered by typing a number and Enter.
using UnityEngine;

public class MathGameScript : MonoBehaviour
{
    public GameControllerScript gc;
    public int problem;
    public int right;
    int a, b;
    string answer = "";

    void Start()
    {
        NewProblem();
    }

    void Update()
    {
        foreach (char c in Input.inputString)
            if (char.IsDigit(c) || c == '-') answer += c;
        if (Input.GetKeyDown(KeyCode.Backspace) && answer.Length > 0) answer = answer.Substring(0, answer.Length - 1);
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) Submit();
    }

    void Submit()
    {
        int value;
        if (int.TryParse(answer, out value) && value == a + b) right++;
        problem++;
        if (problem >= 3) gc.DeactivateLearningGame(gameObject);
        else NewProblem();
    }

    void NewProblem()
    {
        // Only sums of two numbers from 0 to 9 here, always solvable; the school game also asks
        // differences and unsolvable problems.
        a = Random.Range(0, 10);
        b = Random.Range(0, 10);
        answer = "";
    }

    void OnGUI()
    {
        GUI.Label(new Rect(Screen.width / 2 - 150, Screen.height / 2 - 40, 300, 30), "Problem " + (problem + 1) + "/3: " + a + " + " + b + " =");
        GUI.Label(new Rect(Screen.width / 2 - 150, Screen.height / 2, 300, 30), answer);
    }
}
