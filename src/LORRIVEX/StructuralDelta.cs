/*
 * Declares an empty class that holds no data and has no members.
 */
namespace LORRIVEX
{
    public class StructuralDelta
    {
    }
}
