/*
 * Keeps only the first few SoldierAI children, sized by NewGameSettings.GarrisonSize from a random
 * 2 or 3, and deactivates and destroys the rest early.
 */
using UnityEngine;

[DefaultExecutionOrder(-100)]
public class RandomGeneratorGuards : MonoBehaviour
{
    void Awake()
    {
        SoldierAI[] soldiers = GetComponentsInChildren<SoldierAI>();
        int guardCount = NewGameSettings.GarrisonSize(Random.Range(2, 4));
        for (int i = soldiers.Length - 1; i >= guardCount; i--)
        {
            soldiers[i].gameObject.SetActive(false);
            Destroy(soldiers[i].gameObject);
        }
    }
}
