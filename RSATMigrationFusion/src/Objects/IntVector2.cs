/*
 * Holds a pair of integer X and Y values as a mutable value type.
 */
namespace RSATMigrationFusion.Objects;

public struct IntVector2
{
    public int X;
    public int Y;
}
