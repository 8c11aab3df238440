using UnityEngine;

/// <summary>
/// Marks a surface as non-climbable.
/// </summary>
public sealed class NonClimbableSurface : MonoBehaviour
{
}
