// Stand-in for Vortice.Direct3D (the enums Direct3D 11 shares with other versions).
namespace Vortice.Direct3D;

public enum PrimitiveTopology { TriangleList = 4, TriangleStrip = 5 }

public enum ShaderResourceViewDimension { Buffer = 1, Texture2D = 4, Texture2DMultisampled = 6 }

public enum DriverType { Unknown, Hardware }

public enum FeatureLevel { Level_11_0 = 0xb000, Level_11_1 = 0xb100 }
