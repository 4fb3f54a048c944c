// ColorToGrey.fx: pixel shader of PixelShaders.ColorToGrey (compiled to ColorToGrey.ps, ps_2_0).
// Greyscale effect: only the sampler input, no constants.

// Sampler register 0 is the implicit input when the effect is applied to an element.
sampler2D Input : register(s0);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 color = tex2D(Input, uv);
    // Luminance (Rec. 709 weights). The colour is premultiplied, and so is its grey.
    float grey = dot(color.rgb, float3(0.2126, 0.7152, 0.0722));
    return float4(grey.xxx, color.a);
}
