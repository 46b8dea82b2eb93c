layout(std430, binding = 0) buffer Input { float inputData[]; };
layout(std430, binding = 1) buffer Map { int map[]; };
layout(std430, binding = 2) buffer Taps { float taps[]; };
layout(std430, binding = 3) buffer Complex { float complexData[]; };

// x is the sample t, y the signal s: the complex sum of the cos/sin taps times the signal,
// samples outside it counted as 0, written as a re/im pair.
void main()
{
    int t = int(gl_GlobalInvocationID.x);
    uint s = gl_GlobalInvocationID.y;
    uint offset = s * SIGNAL_LENGTH;
    vec2 sum = vec2(0.0);
    if (map[s] != 0)
    {
        for (int i = 0; i < FILTER_LENGTH; i++)
        {
            int j = t + i + FILTER_SHIFT;
            if (j >= 0 && j < SIGNAL_LENGTH)
            {
                sum += vec2(taps[2 * i], taps[2 * i + 1]) * inputData[offset + j];
            }
        }
    }
    complexData[2 * (offset + t)] = sum.x;
    complexData[2 * (offset + t) + 1] = sum.y;
}
