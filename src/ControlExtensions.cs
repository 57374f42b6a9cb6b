namespace Bellanor
{
    /// <summary>
    /// prefab.Clone(): the same as Control.Clone(prefab), written on the prefab.
    /// </summary>
    public static class ControlExtensions
    {
        public static T Clone<T>(this T prefab, bool pooled = false) where T : Control
        {
            return Control.Clone(prefab, pooled);
        }
    }
}
