/*
 * Tracks experience as a level plus fractional progress toward the next level, along with a
 * running total clamped to zero and above and a score that is never clamped, with each level's
 * cost from CostForLevel.
 */
using UnityEngine;
public class MinecraftExperience : MonoBehaviour
{
    [SerializeField] private int level;
    [SerializeField] private int total;
    [SerializeField] private float progress;
    [SerializeField] private int score;

    public int Score => score;
    public void ResetScore() => score = 0;

    public int Level => level;
    public int Total => total;
    public float Progress => progress;
    public int Points => Mathf.FloorToInt(progress * CostForLevel(level));

    /// <summary>
    /// Cost grows by 2, 5 or 9 per level in three bands: level 0 costs 7, level 15 costs 37 and
    /// level 30 costs 112. The result is kept between 1 and int.MaxValue.
    /// </summary>
    public static int CostForLevel(int value)
    {
        long cost = value >= 30 ? 112 + ((long)value - 30) * 9
            : value >= 15 ? 37 + ((long)value - 15) * 5 : 7 + ((long)value * 2);
        return (int)System.Math.Max(1L, System.Math.Min(int.MaxValue, cost));
    }

    /// <summary>
    /// Example: at level 0 with no progress, adding 10 gives progress 10/7; the loop carries 3
    /// points into level 1, leaving 3/9. Negative values drop levels and carry the remainder down,
    /// and going below level 0 resets everything.
    /// </summary>
    public void AddPoints(int value)
    {
        score += value;
        progress += (float)value / CostForLevel(level);
        total = (int)System.Math.Max(0L, System.Math.Min(int.MaxValue, (long)total + value));
        while (progress < 0)
        {
            float overflow = progress * CostForLevel(level);
            if (level > 0)
            {
                AddLevels(-1);
                progress = 1 + overflow / CostForLevel(level);
            }
            else
            {
                AddLevels(-1);
                progress = 0;
            }
        }
        while (progress >= 1)
        {
            progress = (progress - 1) * CostForLevel(level);
            // At the level cap, leftover progress is discarded.
            if (level == int.MaxValue) { progress = 0; break; }
            AddLevels(1);
            progress /= CostForLevel(level);
        }
    }

    public void AddLevels(int amount)
    {
        long next = (long)level + amount;
        if (next < 0) { level = total = 0; progress = 0; return; }
        level = (int)System.Math.Min(int.MaxValue, next);
    }
    public bool SetPoints(int value)
    {
        // Accepts only point values from zero up to one less than the current level's cost.
        if (value < 0 || value >= CostForLevel(level)) return false;
        progress = (float)value / CostForLevel(level);
        return true;
    }
    public void SetLevels(int value) => level = System.Math.Max(0, value);
    public void Clear() { level = total = 0; progress = 0; }
}
