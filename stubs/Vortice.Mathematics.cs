// Stand-in for Vortice.Mathematics (Color4, Viewport): the two value types the renderer passes to Direct3D.
namespace Vortice.Mathematics;

public record struct Color4(float R, float G, float B, float A);

public record struct Viewport(float X, float Y, float Width, float Height);
