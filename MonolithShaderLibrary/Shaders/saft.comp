layout(std430, binding = 0) buffer Complex { float complexData[]; };
layout(std430, binding = 1) buffer Map { int map[]; };
layout(std430, binding = 2) buffer Volume { float volume[]; };

uniform float u_recStep;
uniform float u_signalStepX;
uniform float u_signalStepY;
uniform float u_speed;
uniform float u_frequency;
uniform int u_dummy;

// One invocation a voxel (ix, iy, iz): the magnitude of the complex sum, over the recorded signals
// whose direction to the voxel lies within the cone COS_DIR, of each one's sample at the round
// trip time.
void main()
{
    uint ix = gl_GlobalInvocationID.x;
    uint iy = gl_GlobalInvocationID.y;
    uint iz = gl_GlobalInvocationID.z;
    vec3 voxel = vec3(ix, iy, iz) * u_recStep;
    vec2 sum = vec2(0.0);
    for (int sy = 0; sy < SIGNAL_COUNT_Y; sy++)
    {
        for (int sx = 0; sx < SIGNAL_COUNT_X; sx++)
        {
            int s = sx + SIGNAL_COUNT_X * sy;
            if (map[s] == 0)
            {
                continue;
            }
            float r = distance(voxel, vec3(sx * u_signalStepX, sy * u_signalStepY, 0.0));
            if (voxel.z < COS_DIR * r)
            {
                continue;
            }
            int t = int(round(2.0 * r / u_speed * u_frequency)) + TDEL;
            if (t < SIGNAL_LENGTH)
            {
                int index = 2 * (s * SIGNAL_LENGTH + t);
                sum += vec2(complexData[index], complexData[index + 1]);
            }
        }
    }
    volume[ix + NX * (iy + NY * iz)] = length(sum);
}
