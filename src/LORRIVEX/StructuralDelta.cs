namespace LORRIVEX
{
    /// <summary>
    /// A change in the instance layout, handed to <see cref="BufferRelayoutUtil.onRelayout"/> listeners.
    /// </summary>
    public class StructuralDelta
    {
    }
}
