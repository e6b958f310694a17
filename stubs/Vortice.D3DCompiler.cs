// Stand-in for Vortice.D3DCompiler (the HLSL compiler): checks the entry point and wraps the
// result in a DXBC container; no shader code is generated.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SharpGen.Runtime;

namespace Vortice.D3DCompiler;

public enum ShaderFlags { OptimizationLevel3 = 1 << 15 }

public static class Compiler
{
    public static ReadOnlyMemory<byte> Compile(string shaderSource, string entryPoint, string sourceName, string profile, ShaderFlags shaderFlags)
    {
        if (!Regex.IsMatch(shaderSource, @"\b" + Regex.Escape(entryPoint) + @"\s*\("))
            throw new SharpGenException(Result.Fail, $"{sourceName}: error X3501: '{entryPoint}': entrypoint not found", null);
        // Container: "DXBC", checksum, version 1, total size, one chunk naming profile and entry.
        var chunk = Encoding.UTF8.GetBytes(profile + " " + entryPoint);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("DXBC"));
        using (var md5 = MD5.Create()) w.Write(md5.ComputeHash(Encoding.UTF8.GetBytes(shaderSource + "|" + entryPoint + "|" + profile)));
        w.Write(1u);
        w.Write(44 + chunk.Length);
        w.Write(1u);
        w.Write(36u);
        w.Write(Encoding.ASCII.GetBytes("SHEX"));
        w.Write(chunk.Length);
        w.Write(chunk);
        return ms.ToArray();
    }
}
