using UnityEngine;

public static class Macro
{
    /// <summary>
    /// Brings each Euler angle into (-180, 180], so a lerp between angles takes the short way:
    /// 350 becomes -10.
    /// </summary>
    public static Vector3 ClampAngle(Vector3 angles)
    {
        for (int i = 0; i < 3; i++)
        {
            float angle = angles[i] % 360;
            if (angle > 180) angle -= 360;
            if (angle <= -180) angle += 360;
            angles[i] = angle;
        }
        return angles;
    }
}
