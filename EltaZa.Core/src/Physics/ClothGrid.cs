/*
 * Fixes the cloth mesh at 7 columns by 11 rows, so 77 vertices.
 */
namespace EltaZa.Core.Physics;

public static class ClothGrid
{
    public const int Cols = 7;
    public const int Rows = 11;
    public const int VertexCount = 77;
}
