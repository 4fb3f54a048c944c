// AutoStretch.fx: pixel shader of PixelShaders.AutoStretch (compiled to AutoStretch.ps, ps_2_0).
// Contrast stretch between MinPixelFactor (c0) and MaxPixelFactor (c1), both in camera counts.
// The input holds the image scaled up to its full range (a sample of 1.0 is the largest count of
// the image's bit depth), so BitDepthScale (c5, 2^bit depth) turns a sample back into counts.

sampler2D Input : register(s0);

// Low level in counts; at or below it a pixel is black. Default 200.0.
float MinPixelFactor : register(c0);
// High level in counts; at or above it a pixel is white. Default 5000.0.
float MaxPixelFactor : register(c1);
// Counts of the full range, e.g. 4096 for a 12-bit image. The effect's default is 0.0, which
// shows every pixel black until the caller sets it.
float BitDepthScale : register(c5);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 color = tex2D(Input, uv);
    // WPF hands the shader premultiplied colour; the level is read from the brightest channel, so
    // grey images and images that carry the data in one channel only read the same.
    float3 rgb = color.a > 0 ? color.rgb / color.a : 0;
    float counts = max(rgb.r, max(rgb.g, rgb.b)) * BitDepthScale;
    // Counts are whole numbers, so the range is at least one count wide.
    float range = max(MaxPixelFactor - MinPixelFactor, 1.0);
    float level = saturate((counts - MinPixelFactor) / range);
    return float4(level.xxx * color.a, color.a);
}
