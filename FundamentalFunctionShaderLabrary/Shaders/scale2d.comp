layout(std430, binding = 0) buffer Data { float data[]; };

uniform float u_scale;

// x is the column, y the row.
void main()
{
    uint index = gl_GlobalInvocationID.y * COLUMNS + gl_GlobalInvocationID.x;
    data[index] *= u_scale;
}
