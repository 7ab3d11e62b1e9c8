/*
 * Computes the per-axis scale for the squash-and-stretch pulse, a cosine of elapsed time in which
 * width shrinks as height grows.
 */
namespace Celeste.Mod.FriendsWine;

internal static class CompressionMath
{
    internal const float DefaultFrequency = 2.1666667f;
    internal const float Amplitude = 0.38f;
    internal const float WidthFactor = 0.72f;

    /// <summary>
    /// At zero seconds the cosine is 1, so Width = 1 − 0.72·0.38 = 0.7264 and Height = 1.38; half a
    /// period later these become 1.2736 and 0.62.
    /// </summary>
    internal static (float Width, float Height) Scale(double elapsedSeconds, float frequency = DefaultFrequency)
    {
        var x = Math.Cos(2d * Math.PI * frequency * elapsedSeconds);
        return (
            (float)(1d - WidthFactor * Amplitude * x),
            (float)(1d + Amplitude * x));
    }
}
