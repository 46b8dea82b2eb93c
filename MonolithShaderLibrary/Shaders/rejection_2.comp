layout(std430, binding = 0) buffer Sum { float sum[]; };
layout(std430, binding = 1) buffer Data { float data[]; };

// x is the sample t, y the signal s: the common background is taken from every signal.
void main()
{
    uint t = gl_GlobalInvocationID.x;
    data[gl_GlobalInvocationID.y * SIGNAL_LENGTH + t] -= sum[t];
}
