layout(std430, binding = 0) buffer Std { float std[]; };

// One invocation: std[0] is the sum of all signals' standard deviations.
void main()
{
    float sum = 0.0;
    for (int s = 1; s <= SIGNAL_COUNT; s++)
    {
        sum += std[s];
    }
    std[0] = sum;
}
