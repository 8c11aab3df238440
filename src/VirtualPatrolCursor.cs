/*
 * Moves a virtual point along a polyline of corners at constant speed, tracking progress on the
 * current segment, total distance travelled and a horizontal facing. SetPath jumps to the first
 * corner, and Advance uses up time and returns whatever remains once the path ends. PauseRemaining
 * is only stored here for callers to manage.
 */
using UnityEngine;

public sealed class VirtualPatrolCursor
{
    public Vector3 Position { get; private set; }
    public Vector3 Destination => corners == null || corners.Length == 0 ? Position : corners[corners.Length - 1];
    public int SegmentIndex { get; private set; }
    public float SegmentDistance { get; private set; }
    public float TotalDistance { get; private set; }
    public float PauseRemaining;
    public float Speed { get; }
    /// <summary>
    /// A path with a single corner is never travelling.
    /// </summary>
    public bool Travelling => corners != null && SegmentIndex < corners.Length - 1;
    public Vector3 Forward { get; private set; } = Vector3.forward;
    private Vector3[] corners;

    public VirtualPatrolCursor(Vector3 position, float speed)
    {
        Position = position;
        // The floor keeps the division by Speed in Advance finite.
        Speed = Mathf.Max(0.01f, speed);
    }

    public void SetPath(Vector3[] points)
    {
        corners = points;
        SegmentIndex = 0;
        SegmentDistance = 0f;
        // TotalDistance is kept across paths; a null or empty path leaves Position unchanged.
        if (points != null && points.Length > 0) Position = points[0];
    }

    public float Advance(float seconds)
    {
        while (Travelling && seconds > 0f)
        {
            Vector3 segment = corners[SegmentIndex + 1] - corners[SegmentIndex];
            float length = segment.magnitude;
            // Zero-length segments are skipped without using up any time.
            if (length < 0.0001f) { SegmentIndex++; SegmentDistance = 0f; continue; }
            // With speed 2, one second left and 1.5 m remaining, the move is 1.5 m and 0.25 s
            // carries into the next segment.
            float move = Mathf.Min(length - SegmentDistance, Speed * seconds);
            SegmentDistance += move;
            TotalDistance += move;
            seconds = Mathf.Max(0f, seconds - move / Speed);
            Position = Vector3.Lerp(corners[SegmentIndex], corners[SegmentIndex + 1], SegmentDistance / length);
            // Vertical segments leave the previous facing in place.
            if (Vector3.ProjectOnPlane(segment, Vector3.up).sqrMagnitude > 0.001f)
                Forward = Vector3.ProjectOnPlane(segment, Vector3.up).normalized;
            if (SegmentDistance >= length - 0.00001f)
            {
                SegmentIndex++;
                Position = corners[SegmentIndex];
                SegmentDistance = 0f;
            }
        }
        // Nonzero only when the path ended before the time ran out.
        return seconds;
    }
}
