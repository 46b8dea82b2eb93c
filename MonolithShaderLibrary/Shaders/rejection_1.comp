layout(std430, binding = 0) buffer Data { float data[]; };
layout(std430, binding = 1) buffer Map { int map[]; };
layout(std430, binding = 2) buffer Sum { float sum[]; };

// One invocation a sample t: up to RANGE, sum[t] is the mean of the recorded signals at t, the
// background common to all of them; beyond RANGE it is 0.
void main()
{
    uint t = gl_GlobalInvocationID.x;
    float total = 0.0;
    if (t <= RANGE)
    {
        for (int s = 0; s < SIGNAL_COUNT; s++)
        {
            if (map[s] != 0)
            {
                total += data[s * SIGNAL_LENGTH + t];
            }
        }
        total /= float(DATA_COUNT);
    }
    sum[t] = total;
}
