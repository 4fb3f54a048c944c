// ScaledAutoStretch.fx: pixel shader of PixelShaders.ScaledAutoStretch (compiled to
// ScaledAutoStretch.ps, ps_2_0). Contrast stretch of an image that holds its raw counts of
// BitDepth bits in a 16-bit container (a 12-bit image uses only the lowest 1/16 of the range).
// The counts are scaled to BitDepthScale, the scale MinPixelFactor and MaxPixelFactor are given
// in; with BitDepthScale = 2^BitDepth they are plain counts.

sampler2D Input : register(s0);

// Low level on the BitDepthScale scale; at or below it a pixel is black. Default 200.0.
float MinPixelFactor : register(c0);
// High level on the BitDepthScale scale; at or above it a pixel is white. Default 5000.0.
float MaxPixelFactor : register(c1);
// Actual original bit depth, ie 12 to 16. Default 12.0.
float BitDepth : register(c4);
// Scale factor when applying images. Default 4096.0 (2^12).
float BitDepthScale : register(c5);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 color = tex2D(Input, uv);
    // Premultiplied colour in; the level is the brightest channel (see AutoStretch.fx).
    float3 rgb = color.a > 0 ? color.rgb / color.a : 0;
    // Sample (0..1 of 16 bits) to raw counts, to a fraction of the image's own range, to the
    // BitDepthScale scale.
    float value = max(rgb.r, max(rgb.g, rgb.b)) * 65535.0 / exp2(BitDepth) * BitDepthScale;
    float range = max(MaxPixelFactor - MinPixelFactor, 1.0);
    float level = saturate((value - MinPixelFactor) / range);
    return float4(level.xxx * color.a, color.a);
}
