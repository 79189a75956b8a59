// Stand-in for Lumen.UI (Lumen.UI.Controls): small shared values and the fluent Apply/Also helpers.
namespace Lumen.UI.Controls;

public enum PresenceStatus { Online, Offline }

/// <summary>Spacing steps in device-independent pixels.</summary>
public static class Spacings
{
    public const double md = 12;
    public const double xl = 24;
}

public static class FluentExtensions
{
    /// <summary>Runs <paramref name="action"/> on <paramref name="target"/> and returns the target.</summary>
    public static T Apply<T>(this T target, Action<T> action)
    {
        action(target);
        return target;
    }

    /// <summary>Same as <see cref="Apply{T}"/>.</summary>
    public static T Also<T>(this T target, Action<T> action) => target.Apply(action);
}
