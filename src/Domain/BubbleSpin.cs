using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
/// Turns the shield bubble's core sphere about its vertical axis.
/// </summary>
internal sealed class BubbleSpin : MonoBehaviour
{
    internal float DegreesPerSecond;

    private void Update()
    {
        // Scaled by frame time, so the rate holds at any frame rate.
        transform.Rotate(0f, DegreesPerSecond * Time.deltaTime, 0f);
    }
}
