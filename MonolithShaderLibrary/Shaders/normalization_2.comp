layout(std430, binding = 0) buffer Std { float std[]; };
layout(std430, binding = 1) buffer Data { float data[]; };

// x is the sample t, y the signal s: each signal is divided by its standard deviation.
void main()
{
    uint s = gl_GlobalInvocationID.y;
    float deviation = std[1 + s];
    if (deviation > 0.0)
    {
        data[s * SIGNAL_LENGTH + gl_GlobalInvocationID.x] /= deviation;
    }
}
