/*
 * Holds the HLSL source for converting a linear Rec.709 texture into the luma and chroma planes of
 * a 10-bit P010 surface with PQ encoding. VSMain builds one oversized triangle from vertex IDs 0
 * to 2 without any vertex buffer. PSLuma writes one Y value per source pixel. PSChroma averages a
 * 2×2 block in linear light into one Cb/Cr pair, so its target must be half the source size in
 * each direction. The constant buffer carries SDR white and peak luminance in nits, padded to 16
 * bytes.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Limited-range Rec.2020/PQ conversion. Sources are expressed in linear Rec.709;
/// negative values are clipped, highlights above the nominal peak are scaled.
/// </summary>
internal static class D3D11Hdr10ShaderSource
{
    /// <summary>
    /// Vertex 0 lands at (-1, 1), vertex 1 at (3, 1) and vertex 2 at (-1, -3), a triangle that
    /// covers the whole viewport. Non-finite input channels load as zero. Linear 1.0 becomes
    /// SdrWhiteNits nits, and a colour whose brightest channel exceeds the peak has all three
    /// channels scaled by the same factor. PQ input is normalised against 10,000 nits. Luma maps 0
    /// to 1 onto codes 64 to 940, and chroma onto 64 to 960, with neutral 0.5 giving 512. Each code
    /// is multiplied by 64 to fill the top ten bits of a 16-bit unorm value.
    /// </summary>
    internal const string Source = """
        Texture2D<float4> LinearRec709 : register(t0);

        cbuffer ConversionParameters : register(b0)
        {
            float SdrWhiteNits;
            float NominalPeakNits;
            float2 Padding;
        };

        static const float PqM1 = 2610.0 / 16384.0;
        static const float PqM2 = 2523.0 / 32.0;
        static const float PqC1 = 3424.0 / 4096.0;
        static const float PqC2 = 2413.0 / 128.0;
        static const float PqC3 = 2392.0 / 128.0;
        static const float Kr = 0.2627;
        static const float Kb = 0.0593;
        static const float Kg = 1.0 - Kr - Kb;

        struct VertexOutput
        {
            float4 Position : SV_Position;
        };

        VertexOutput VSMain(uint vertexId : SV_VertexID)
        {
            float2 corner = float2((vertexId << 1) & 2, vertexId & 2);
            VertexOutput output;
            output.Position = float4(corner * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
            return output;
        }

        float3 Rec709ToRec2020(float3 rgb)
        {
            return float3(
                dot(rgb, float3(0.62740389593469903, 0.32928303837788370, 0.043313065687417225)),
                dot(rgb, float3(0.069097289358232075, 0.91954039507545871, 0.011362315566309178)),
                dot(rgb, float3(0.016391438875150280, 0.088013307877225749, 0.89559525324762401)));
        }

        float NitsToPq(float nits)
        {
            float powered = pow(saturate(nits / 10000.0), PqM1);
            return pow((PqC1 + PqC2 * powered) / (1.0 + PqC3 * powered), PqM2);
        }

        float3 LoadLinear(int2 coordinate)
        {
            float3 rgb = LinearRec709.Load(int3(coordinate, 0)).rgb;
            return float3(isfinite(rgb.r) ? rgb.r : 0.0,
                          isfinite(rgb.g) ? rgb.g : 0.0,
                          isfinite(rgb.b) ? rgb.b : 0.0);
        }

        float3 EncodeYuv(float3 linearRec709)
        {
            float3 nits = max(Rec709ToRec2020(linearRec709), 0.0) * SdrWhiteNits;
            float maximum = max(nits.r, max(nits.g, nits.b));
            if (maximum > NominalPeakNits)
                nits *= NominalPeakNits / maximum;
            float3 encoded = float3(NitsToPq(nits.r), NitsToPq(nits.g), NitsToPq(nits.b));
            float y = dot(encoded, float3(Kr, Kg, Kb));
            float cb = 0.5 + ((encoded.b - y) / (2.0 * (1.0 - Kb)));
            float cr = 0.5 + ((encoded.r - y) / (2.0 * (1.0 - Kr)));
            return float3(y, cb, cr);
        }

        float StoreP010Code(float normalized, bool chroma)
        {
            float maximum = chroma ? 960.0 : 940.0;
            float code = floor(64.0 + saturate(normalized) * (maximum - 64.0) + 0.5);
            return (code * 64.0) / 65535.0;
        }

        float PSLuma(VertexOutput input) : SV_Target
        {
            float3 yuv = EncodeYuv(LoadLinear(int2(input.Position.xy)));
            return StoreP010Code(yuv.x, false);
        }

        float2 PSChroma(VertexOutput input) : SV_Target
        {
            int2 origin = int2(input.Position.xy) * 2;
            float3 averageLinearRec709 =
                (LoadLinear(origin) + LoadLinear(origin + int2(1, 0)) +
                 LoadLinear(origin + int2(0, 1)) + LoadLinear(origin + int2(1, 1))) * 0.25;
            float3 yuv = EncodeYuv(averageLinearRec709);
            return float2(StoreP010Code(yuv.y, true), StoreP010Code(yuv.z, true));
        }
        """;
}
