layout(std430, binding = 0) buffer Data { float data[]; };
layout(std430, binding = 1) buffer Map { int map[]; };
layout(std430, binding = 2) buffer Std { float std[]; };

// One invocation a signal s: std[1 + s] is its standard deviation, 0 where it was not recorded.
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
            mean += data[offset + t];
        }
        mean /= float(SIGNAL_LENGTH);
        float variance = 0.0;
        for (int t = 0; t < SIGNAL_LENGTH; t++)
        {
            float d = data[offset + t] - mean;
            variance += d * d;
        }
        deviation = sqrt(variance / float(SIGNAL_LENGTH));
    }
    std[1 + s] = deviation;
}
