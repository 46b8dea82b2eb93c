layout(std430, binding = 0) buffer Input { float inputData[]; };
layout(std430, binding = 1) buffer Output { float outputData[]; };

const float PI = 3.14159265358979;

// x is the sample t, y the signal s. im = sum over odd n of 2/(pi*n) * x[t-n], samples outside
// the signal counted as 0.
void main()
{
    int t = int(gl_GlobalInvocationID.x);
    uint offset = gl_GlobalInvocationID.y * SIGNAL_LENGTH;
    float im = 0.0;
    for (int j = 1 - t % 2; j < SIGNAL_LENGTH; j += 2)
    {
        im += 2.0 / (PI * float(t - j)) * inputData[offset + j];
    }
    outputData[2 * (offset + t)] = inputData[offset + t];
    outputData[2 * (offset + t) + 1] = im;
}
