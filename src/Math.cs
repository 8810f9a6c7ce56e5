/*
 * Returns a remainder in 0..b-1 for positive b, even when a is negative: Mod(-1, 4) gives (-1 + 4)
 * % 4 = 3.
 */
using UnityEngine;

public static class Math
{
    public static int Mod(int a, int b)
    {
        return (a % b + b) % b;
    }
}
