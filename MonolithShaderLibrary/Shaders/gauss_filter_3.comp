layout(std430, binding = 0) buffer Tmp { float tmp[]; };
layout(std430, binding = 1) buffer Std { float std[]; };
layout(std430, binding = 2) buffer Output { float outputData[]; };

// x is the sample t, y the signal s: the filtered signal divided by its standard deviation back
// into the input, 0 where the deviation is 0.
void main()
{
    uint s = gl_GlobalInvocationID.y;
    uint index = s * SIGNAL_LENGTH + gl_GlobalInvocationID.x;
    float deviation = std[s];
    outputData[index] = deviation > 0.0 ? tmp[index] / deviation : 0.0;
}
