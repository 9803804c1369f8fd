// Stand-in for OpenTK.Mathematics.Vector3: three floats with value equality (== and !=), all that
// GR2toDAE.cs and the LSLib stand-in use of it.
namespace OpenTK.Mathematics
{
    public record struct Vector3(float X, float Y, float Z);
}
