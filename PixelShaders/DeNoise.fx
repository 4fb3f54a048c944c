// DeNoise.fx: pixel shader of PixelShaders.DeNoise (compiled to DeNoise.ps, ps_3_0: the sample
// count is an int register that drives a loop). Noise reduction: a weighted mean of the pixel and
// NoiseSampleCount samples on a spiral around it, measured in image pixels.

sampler2D Input : register(s0);

// Weight of the pixel itself. Default 1.0.
float InitPixelScale : register(c0);
// Image size in pixels; the effect does not sync them to the input, the caller sets them for each
// image. Defaults 1000.0.
float ImageWidth : register(c1);
float ImageHeight : register(c2);
// Weight of each spiral sample. Default 0.125 (that is, 1/8).
float ScaleFactor : register(c3);
// Distance of the first sample from the pixel, in pixels. Default 0.1.
float NoiseSampleRadius : register(c4);
// Number of spiral samples. Default 16. WPF puts an int property in an integer register (i5)
// when the shader is ps_3_0.
int NoiseSampleCount : register(i5);
// Distance added for each next sample, in pixels. Default 0.1.
float NoiseSampleDistanceIncrement : register(c6);

// Each sample turns by the golden angle (2.39996 rad), which spreads the samples evenly.
static const float2x2 GoldenTurn = { -0.7373688, -0.6754903, 0.6754903, -0.7373688 };

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float2 pixel = float2(1.0 / ImageWidth, 1.0 / ImageHeight);
    float4 sum = tex2D(Input, uv) * InitPixelScale;
    float weight = InitPixelScale;
    float2 direction = float2(1.0, 0.0);
    float radius = NoiseSampleRadius;

    // The counter is not read in the body, so the loop runs from the integer register (rep i5).
    [loop]
    for (int i = 0; i < NoiseSampleCount; i++)
    {
        // tex2Dlod: no gradients inside the loop; the input has one level only.
        sum += tex2Dlod(Input, float4(uv + direction * radius * pixel, 0, 0)) * ScaleFactor;
        weight += ScaleFactor;
        direction = mul(GoldenTurn, direction);
        radius += NoiseSampleDistanceIncrement;
    }
    // Premultiplied colour averages as it is.
    return sum / weight;
}
