/*
 * Scales the panel's starting local position by 1.6 divided by the safe area's height-to-width
 * ratio, and rechecks once every targetFrameRate frames.
 */
using UnityEngine;

public class ShapePanel : MonoBehaviour
{
    public const float STANDART_RATIO = 1.6f;

    private Vector3 standartPosition;

    private void Start()
    {
        standartPosition = transform.localPosition;
        ApplySafeArea();
    }

    private void Update()
    {
        if (Time.frameCount % Application.targetFrameRate == 0)
        {
            ApplySafeArea();
        }
    }

    private void ApplySafeArea()
    {
        Rect safeArea = Screen.safeArea;
        float safeRatio = safeArea.height / safeArea.width;
        // Example: a 1080 by 2160 safe area has a ratio of 2.0, which gives a factor of 0.8.
        float factor = STANDART_RATIO / safeRatio;
        Vector3 safeOffset = standartPosition * factor;
        transform.localPosition = safeOffset;
    }
}
