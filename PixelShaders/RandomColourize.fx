// RandomColourize.fx: pixel shader of RandomColourize.RandomColourize (compiled to
// RandomColourize.ps, ps_2_0, carried by PixelShaders). Gives each grey level its own colour, so
// that neighbouring levels stand apart, then mixes it back toward grey by DesaturationFactor.

sampler2D Input : register(s0);

// 0.0 shows the full colours, 1.0 the grey image. Default 0.0; the effect keeps it within 0..1.
float DesaturationFactor : register(c0);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 color = tex2D(Input, uv);
    // Premultiplied colour in; the level is the brightest channel, one of 256 grey levels.
    float3 rgb = color.a > 0 ? color.rgb / color.a : 0;
    float grey = max(rgb.r, max(rgb.g, rgb.b));
    float level = floor(grey * 255.0 + 0.5);
    // The level's colour: steps of 1/p, 1/p^2 and 1/p^3 (p the plastic number) per channel, so
    // consecutive levels land far apart in colour, and a level always gets the same colour.
    float3 colour = frac(0.5 + level * float3(0.8191725, 0.6710436, 0.5497005));
    float3 mixed = lerp(colour, grey.xxx, DesaturationFactor);
    return float4(mixed * color.a, color.a);
}
