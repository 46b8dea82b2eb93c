layout(std430, binding = 0) buffer Tmp { float tmp[]; };
layout(std430, binding = 1) buffer Map { int map[]; };
layout(std430, binding = 2) buffer Std { float std[]; };

// One invocation a signal s: std[s] is the standard deviation of the filtered signal, 0 where it
// was not recorded.
void main()
{
    uint s = gl_GlobalInvocationID.x;
    uint offset = s * SIGNAL_LENGTH;
    float deviation = 0.0;
    if (map[s] != 0)
    {
        float mean = 0.0;
        for (int t = 0; t < SIGNAL_LENGTH; t++)
        {
            mean += tmp[offset + t];
        }
        mean /= float(SIGNAL_LENGTH);
        float variance = 0.0;
        for (int t = 0; t < SIGNAL_LENGTH; t++)
        {
            float d = tmp[offset + t] - mean;
            variance += d * d;
        }
        deviation = sqrt(variance / float(SIGNAL_LENGTH));
    }
    std[s] = deviation;
}
