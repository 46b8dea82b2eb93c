layout(std430, binding = 0) buffer Input { float inputData[]; };
layout(std430, binding = 1) buffer Map { int map[]; };
layout(std430, binding = 2) buffer Taps { float taps[]; };
layout(std430, binding = 3) buffer Tmp { float tmp[]; };

// x is the sample t, y the signal s: the signal convolved with the taps, samples outside it
// counted as 0.
void main()
{
    int t = int(gl_GlobalInvocationID.x);
    uint s = gl_GlobalInvocationID.y;
    uint offset = s * SIGNAL_LENGTH;
    float sum = 0.0;
    if (map[s] != 0)
    {
        for (int i = 0; i < FILTER_LENGTH; i++)
        {
            int j = t + i - FILTER_SHIFT;
            if (j >= 0 && j < SIGNAL_LENGTH)
            {
                sum += taps[i] * inputData[offset + j];
            }
        }
    }
    tmp[offset + t] = sum;
}
